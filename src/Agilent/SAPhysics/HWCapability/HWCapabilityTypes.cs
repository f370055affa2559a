/*
 * Defines the result a hardware capability query reports, together with two detector and
 * video-averaging enums. CompleteEventArgs holds the instrument's limits and feature flags:
 * frequency, attenuation, preamp, bandwidth, IF gain, tracking generator, triggers and options.
 * The producer fills it one value at a time through its Set methods, and consumers read it through
 * getters that have no public setter. HWCapabilityParameters is the empty request type. The
 * delegate and interface let handlers be added and removed, each call passing a Guid, to receive
 * the finished args as a plain object.
 */
using System;
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.HWCapability
{
	[Serializable]
	public partial class CompleteEventArgs : PhysicsResultEventArgs
	{
		/// <summary>
		/// Starts as an empty table, so TriggerProperties is not null before SetTriggerProperties
		/// runs. Every other Hashtable and array in this class starts null, numbers start at 0 and
		/// bools start false.
		/// </summary>
		private Hashtable m_TriggerProperties = new Hashtable();
		private TriggerSource[] m_TriggerSourceList;

		/// <summary>Properties of each supported trigger source, by source.</summary>
		public Hashtable TriggerProperties
		{
			// Returns the stored table itself, not a copy, so a reader that adds or removes
			// entries changes what every other holder of these args sees.
			get { return m_TriggerProperties; }
		}

		public TriggerSource[] TriggerSourceList
		{
			get { return m_TriggerSourceList; }
		}

		/// <summary>
		/// Keeps the caller's array reference as given, with no copy and no null check, so later
		/// changes to that array show through TriggerSourceList.
		/// </summary>
		public void SetTriggerSourceList(TriggerSource[] triggerSourceList)
		{
			m_TriggerSourceList = triggerSourceList;
		}

		/// <summary>
		/// Replaces the initial empty table outright; passing null makes TriggerProperties null.
		/// </summary>
		public void SetTriggerProperties(Hashtable triggerProperties)
		{
			m_TriggerProperties = triggerProperties;
		}

		/// <summary>
		/// Each property below pairs a public getter and a private setter with a public Set method,
		/// so outside code writes a value only by calling that method. None of them checks range or
		/// order: a MinFreq above MaxFreq, or a negative step, is stored as given.
		/// </summary>
		public string ModelNumber { get; private set; }
		public void SetModelNumber(string value) { ModelNumber = value; }
		public string SWRevision { get; private set; }
		public void SetSWRevision(string value) { SWRevision = value; }
		public Hashtable USBDevicesInfo { get; private set; }
		public void SetUSBDevicesInfo(Hashtable value) { USBDevicesInfo = value; }
		public Hashtable Query { get; private set; }
		public void SetQuery(Hashtable value) { Query = value; }
		public double MinFreq { get; private set; }
		public void SetMinFreq(double value) { MinFreq = value; }
		public double MaxFreq { get; private set; }
		public void SetMaxFreq(double value) { MaxFreq = value; }
		public double FreqStep { get; private set; }
		public void SetFreqStep(double value) { FreqStep = value; }
		public double MinExtRefFreq { get; private set; }
		public void SetMinExtRefFreq(double value) { MinExtRefFreq = value; }
		public double MaxExtRefFreq { get; private set; }
		public void SetMaxExtRefFreq(double value) { MaxExtRefFreq = value; }
		public double MinMechAtten { get; private set; }
		public void SetMinMechAtten(double value) { MinMechAtten = value; }
		public double MaxMechAtten { get; private set; }
		public void SetMaxMechAtten(double value) { MaxMechAtten = value; }
		public double MechAttenStep { get; private set; }
		public void SetMechAttenStep(double value) { MechAttenStep = value; }
		public double MaxRFInputLevel { get; private set; }
		public void SetMaxRFInputLevel(double value) { MaxRFInputLevel = value; }
		public double MaxElecAttenFreq { get; private set; }
		public void SetMaxElecAttenFreq(double value) { MaxElecAttenFreq = value; }
		public double MinElecAtten { get; private set; }
		public void SetMinElecAtten(double value) { MinElecAtten = value; }
		public double MaxElecAtten { get; private set; }
		public void SetMaxElecAtten(double value) { MaxElecAtten = value; }
		public double ElecAttenStep { get; private set; }
		public void SetElecAttenStep(double value) { ElecAttenStep = value; }
		public double MaxRFPreampFreq { get; private set; }
		public void SetMaxRFPreampFreq(double value) { MaxRFPreampFreq = value; }
		public double MinRFPreampGain { get; private set; }
		public void SetMinRFPreampGain(double value) { MinRFPreampGain = value; }
		public double MaxRFPreampGain { get; private set; }
		public void SetMaxRFPreampGain(double value) { MaxRFPreampGain = value; }
		public double RFPreampGainStep { get; private set; }
		public void SetRFPreampGainStep(double value) { RFPreampGainStep = value; }
		public double MaxRFPreampLevel { get; private set; }
		public void SetMaxRFPreampLevel(double value) { MaxRFPreampLevel = value; }
		public double MaxUWPreampFreq { get; private set; }
		public void SetMaxUWPreampFreq(double value) { MaxUWPreampFreq = value; }
		public double MinUWPreampGain { get; private set; }
		public void SetMinUWPreampGain(double value) { MinUWPreampGain = value; }
		public double MaxUWPreampGain { get; private set; }
		public void SetMaxUWPreampGain(double value) { MaxUWPreampGain = value; }
		public double UWPreampGainStep { get; private set; }
		public void SetUWPreampGainStep(double value) { UWPreampGainStep = value; }
		public double MinRbw { get; private set; }
		public void SetMinRbw(double value) { MinRbw = value; }
		public double MaxRbw { get; private set; }
		public void SetMaxRbw(double value) { MaxRbw = value; }
		public double MinIFBWGaussian { get; private set; }
		public void SetMinIFBWGaussian(double value) { MinIFBWGaussian = value; }
		public double MinIFBWFlat { get; private set; }
		public void SetMinIFBWFlat(double value) { MinIFBWFlat = value; }
		public double MaxIFBWGaussian { get; private set; }
		public void SetMaxIFBWGaussian(double value) { MaxIFBWGaussian = value; }
		public double MaxIFBWFlat { get; private set; }
		public void SetMaxIFBWFlat(double value) { MaxIFBWFlat = value; }
		public double MinVbw { get; private set; }
		public void SetMinVbw(double value) { MinVbw = value; }
		public double MaxVbw { get; private set; }
		public void SetMaxVbw(double value) { MaxVbw = value; }
		public double MinIFGain { get; private set; }
		public void SetMinIFGain(double value) { MinIFGain = value; }
		public double MaxIFGain { get; private set; }
		public void SetMaxIFGain(double value) { MaxIFGain = value; }
		public double IFGainStep { get; private set; }
		public void SetIFGainStep(double value) { IFGainStep = value; }
		public double MaxSampleRate { get; private set; }
		public void SetMaxSampleRate(double value) { MaxSampleRate = value; }
		public double MinInternalTGOutputLevel { get; private set; }
		public void SetMinInternalTGOutputLevel(double value) { MinInternalTGOutputLevel = value; }
		public double MaxInternalTGOutputLevel { get; private set; }
		public void SetMaxInternalTGOutputLevel(double value) { MaxInternalTGOutputLevel = value; }
		public double MinInternalTGAtten { get; private set; }
		public void SetMinInternalTGAtten(double value) { MinInternalTGAtten = value; }
		public double MaxInternalTGAtten { get; private set; }
		public void SetMaxInternalTGAtten(double value) { MaxInternalTGAtten = value; }
		public double MinInternalTGFreq { get; private set; }
		public void SetMinInternalTGFreq(double value) { MinInternalTGFreq = value; }
		public double MaxInternalTGFreq { get; private set; }
		public void SetMaxInternalTGFreq(double value) { MaxInternalTGFreq = value; }
		public double MinInternalTGSweepTime { get; private set; }
		public void SetMinInternalTGSweepTime(double value) { MinInternalTGSweepTime = value; }
		public double MaxInternalTGSweepTime { get; private set; }
		public void SetMaxInternalTGSweepTime(double value) { MaxInternalTGSweepTime = value; }
		public double MinInternalTGDACValue { get; private set; }
		public void SetMinInternalTGDACValue(double value) { MinInternalTGDACValue = value; }
		public double MaxInternalTGDACValue { get; private set; }
		public void SetMaxInternalTGDACValue(double value) { MaxInternalTGDACValue = value; }
		public double TGCutOffPoint { get; private set; }
		public void SetTGCutOffPoint(double value) { TGCutOffPoint = value; }
		public double LOOverSweptLimitFreq { get; private set; }
		public void SetLOOverSweptLimitFreq(double value) { LOOverSweptLimitFreq = value; }
		public double RFInputImpedance { get; private set; }
		public void SetRFInputImpedance(double value) { RFInputImpedance = value; }
		/// <summary>
		/// Until set, these flags read false, so args whose Set calls were skipped report the
		/// hardware as absent, for example ElecAttenPresent and RFPreampPresent.
		/// </summary>
		public bool ExtRefAutoSense { get; private set; }
		public void SetExtRefAutoSense(bool value) { ExtRefAutoSense = value; }
		public bool ElecAttenPresent { get; private set; }
		public void SetElecAttenPresent(bool value) { ElecAttenPresent = value; }
		public bool RFPreampPresent { get; private set; }
		public void SetRFPreampPresent(bool value) { RFPreampPresent = value; }
		public bool UWPreampPresent { get; private set; }
		public void SetUWPreampPresent(bool value) { UWPreampPresent = value; }
		public bool PreSelectorBypass { get; private set; }
		public void SetPreSelectorBypass(bool value) { PreSelectorBypass = value; }
		public bool LowBandSwitchBypass { get; private set; }
		public void SetLowBandSwitchBypass(bool value) { LowBandSwitchBypass = value; }
		public bool RFPreselectorHWPresent { get; private set; }
		public void SetRFPreselectorHWPresent(bool value) { RFPreselectorHWPresent = value; }
		public bool SampleRateEnabled { get; private set; }
		public void SetSampleRateEnabled(bool value) { SampleRateEnabled = value; }
		public bool AcqPlayback { get; private set; }
		public void SetAcqPlayback(bool value) { AcqPlayback = value; }
		public bool InternalTGState { get; private set; }
		public void SetInternalTGState(bool value) { InternalTGState = value; }
		public bool InternalTGRFOn { get; private set; }
		public void SetInternalTGRFOn(bool value) { InternalTGRFOn = value; }
		public bool RFInputCoupling { get; private set; }
		public void SetRFInputCoupling(bool value) { RFInputCoupling = value; }
		public bool TGPresent { get; private set; }
		public void SetTGPresent(bool value) { TGPresent = value; }
		/// <summary>
		/// Until set, these counts read 0.
		/// </summary>
		public int MaxIQPoints { get; private set; }
		public void SetMaxIQPoints(int value) { MaxIQPoints = value; }
		public int MaxCaptureSamples { get; private set; }
		public void SetMaxCaptureSamples(int value) { MaxCaptureSamples = value; }
		/// <summary>
		/// These arrays are null until set, so a reader of Options or DetectorModeList must handle
		/// null as well as empty.
		/// </summary>
		public string[] RefFreqSource { get; private set; }
		public void SetRefFreqSource(string[] value) { RefFreqSource = value; }
		public string[] Options { get; private set; }
		public void SetOptions(string[] value) { Options = value; }
		public string[] SignalInputList { get; private set; }
		public void SetSignalInputList(string[] value) { SignalInputList = value; }
		public DetectorMode[] DetectorModeList { get; private set; }
		public void SetDetectorModeList(DetectorMode[] value) { DetectorModeList = value; }
		public VBWAverageType[] VBWAverageTypeList { get; private set; }
		public void SetVBWAverageTypeList(VBWAverageType[] value) { VBWAverageTypeList = value; }
		/// <summary>
		/// These tables are null until set, unlike TriggerProperties, which starts empty.
		/// </summary>
		public Hashtable DIFCapability { get; private set; }
		public void SetDIFCapability(Hashtable value) { DIFCapability = value; }
		public Hashtable TOIData { get; private set; }
		public void SetTOIData(Hashtable value) { TOIData = value; }
		public Hashtable FrequencyRefCapability { get; private set; }
		public void SetFrequencyRefCapability(Hashtable value) { FrequencyRefCapability = value; }
		public Hashtable RBWNoiseBW { get; private set; }
		public void SetRBWNoiseBW(Hashtable value) { RBWNoiseBW = value; }
	}

	/// <summary>
	/// Adds no members, so a capability request carries only what PhysicsParameters holds.
	/// </summary>
	[Serializable]
	public class HWCapabilityParameters : PhysicsParameters
	{
	}

	/// <summary>
	/// Because args is typed object, a handler casts it to this namespace's CompleteEventArgs to
	/// read the values. The IQPairs and LatchAccess namespaces declare delegates of the same name
	/// and shape, but these are distinct types.
	/// </summary>
	public delegate void CompleteEventHandler(object sender, object args);

	/// <summary>
	/// Handlers are added and removed with a Guid passed alongside each one.
	/// </summary>
	public interface IHWCapabilityEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
	}
}

namespace Agilent.Physics
{
	/// <summary>Detectors of the swept measurements.</summary>
	public enum DetectorMode
	{
		/// <summary>
		/// Each second name is an alias with the same value: Average 0, RMS and Rms 1, MaxPeak and
		/// Maximum 2, MinPeak and Minimum 3, RosenFell and Normal 4, Sample 5, Align 6.
		/// default(DetectorMode) is Average.
		/// </summary>
		Average,
		RMS,
		/// <summary>
		/// Since aliases share a value, DetectorMode.Rms == DetectorMode.RMS is true, and ToString
		/// on that value may give either name. Code that compares names rather than values can
		/// therefore miss a match.
		/// </summary>
		Rms = RMS,
		MaxPeak,
		Maximum = MaxPeak,
		MinPeak,
		Minimum = MinPeak,
		RosenFell,
		Normal = RosenFell,
		Sample,
		Align
	}

	/// <summary>Averaging scales of the video filter.</summary>
	public enum VBWAverageType
	{
		/// <summary>
		/// Log and LOG are 0, RMS is 1, and Voltage and SCALAR are 2, so default(VBWAverageType) is
		/// Log.
		/// </summary>
		Log,
		LOG = Log,
		RMS,
		Voltage,
		SCALAR = Voltage
	}
}
