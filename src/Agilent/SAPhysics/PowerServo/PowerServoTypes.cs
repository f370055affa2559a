/*
 * Defines what goes into a PowerServo request and what comes out of it. PowerServoParameters
 * gathers the inputs of all operations in one object, with OperationMode and the action enums
 * choosing what runs. CompleteEventArgs holds the results, each written through its Set method and
 * read through a getter. AcquisitionInfo and ChannelInfo describe how a measurement acquires, and
 * both can be cloned deeply and compared by value. IPowerServoEventsAlgorithm lets a caller add
 * and remove handlers, each paired with a Guid, for completion and for the trigger,
 * wait-for-trigger and waiting-to-arm steps.
 */
using System;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSPlay;
using Agilent.SAPhysics.PowerRanging;
using HADS.SigAcq;
using HADS.SigGen;

namespace Agilent.SAPhysics.PowerServo
{
    /// <summary>What a PowerServo request does.</summary>
    public enum OperationMode
    {
        /// <summary>
        /// Values count up from 0 in the order listed, so ArbOperations is 0 and is the default of
        /// a new PowerServoParameters. Inserting or reordering members shifts the numbers that
        /// stored or serialized requests map to.
        /// </summary>
        ArbOperations,
        RunPATestSequence,
        PacketLicense,
        Peer2Peer,
        UsbDevs,
        SourceSettingOnly,
        SetValue,
        GetValue
    }

    /// <summary>What an UsbDevs request does with the USB devices.</summary>
    public enum UsbActionStatus
    {
        /// <summary>
        /// GetDevsName is 0, so an unset UsbAction holds GetDevsName.
        /// </summary>
        GetDevsName,
        Connect,
        DisConnect
    }

    /// <summary>The ARB and peer-to-peer actions of ArbOperations and Peer2Peer; the first flag set is done.</summary>
    [Flags]
    public enum ActionMethodEnum
    {
        /// <summary>
        /// Each member owns one bit, so actions combine with |; for example, LoadArb | PlayArb is 1
        /// + 64 = 65. None is 0 and has no bit, so HasFlag(None) is true for any value. Test a
        /// single bit with (value &amp; flag) != 0, or call HasFlag with a non-zero member.
        /// </summary>
        None = 0,
        LoadArb = 1 << 0,
        CatalogContents = 1 << 1,
        ResetCatalog = 1 << 2,
        ArbInformation = 1 << 3,
        EditArbInformation = 1 << 4,
        PurgeWaveFormFromMemory = 1 << 5,
        PlayArb = 1 << 6,
        PlayArbSunset = 1 << 7,
        PlayStop = 1 << 8,
        QueryArbMemory = 1 << 9,
        VsgGetAvailablePeerToPeerPorts = 1 << 10,
        PrepareMaster = 1 << 11,
        Prepareslave = 1 << 12,
        VsgAsyncStart = 1 << 13,
        VsgSynchronizedStop = 1 << 14,
        VsgWait = 1 << 15,
        VsaGetAvailablePeerToPeerPorts = 1 << 16,
        PrepareSlaves = 1 << 17,
        VsaAsyncStart = 1 << 18,
        VsaSynchronizedStop = 1 << 19,
        /// <summary>
        /// The highest bit in use is 1 &lt;&lt; 20 = 1048576. With an int underlying type, bits up
        /// to 1 &lt;&lt; 30 remain below the sign bit, and a new action needs a bit that no other
        /// member uses.
        /// </summary>
        VsaWait = 1 << 20
    }

    /// <summary>Where a LoadArb takes its waveform from.</summary>
    public enum LoadArbEnum
    {
        /// <summary>
        /// File is 0, so LoadWaveformType starts as File on a new parameters object.
        /// </summary>
        File,
        FileShort,
        RampArbGeneration,
        DoubleArray,
        DoubleArrayWithMarkers,
        FloatArray,
        ShortArray
    }

    /// <summary>The measurements of a PA test sequence.</summary>
    [Flags]
    public enum MeasurementActives
    {
        /// <summary>
        /// Bits 0 through 6 give seven measurements, so selecting all of them gives
        /// 1+2+4+8+16+32+64 = 127, while None (0) selects nothing.
        /// </summary>
        None = 0,
        PowerServo = 1 << 0,
        ACPR = 1 << 1,
        Harmonic = 1 << 2,
        IQMeasurement = 1 << 3,
        PowerMeasurement = 1 << 4,
        Spectrum = 1 << 5,
        HwFft = 1 << 6
    }

    /// <summary>The receiver's acquisition a measurement reads.</summary>
    public enum AcquisitionMode
    {
        /// <summary>
        /// Power is 0, so a new AcquisitionInfo starts in Power mode.
        /// </summary>
        Power,
        Spectrum,
        Fft
    }

    /// <summary>How the test waveform plays: the whole file as a sequence, or a short part of it.</summary>
    public enum ArbPlayType
    {
        FullFile,
        Sunset
    }

    /// <summary>The license slot actions of PacketLicense.</summary>
    public enum PacketLicenseActives
    {
        LockSlot,
        ReadSlot,
        RestoreSlot,
        UpdateSlot,
        SummarySlot
    }

    /// <summary>Units of the I/Q data: volts, so that 10*log10(|IQ|^2*10) is the power in dBm.</summary>
    public enum IQUnitsEnum
    {
        /// <summary>
        /// By the formula in the summary, an I/Q sample with |IQ|^2 = 0.1 gives 10*log10(0.1*10) =
        /// 0 dBm, and |IQ|^2 = 0.01 gives -10 dBm, so each tenfold drop in |IQ|^2 is 10 dB.
        /// </summary>
        Volts
    }

    /// <summary>The receiver's channel of a measurement.</summary>
    [Serializable]
    public class ChannelInfo : ICloneable
    {
        public ChannelFilterShapeEnum FilterType { get; set; }

        public double FilterBw { get; set; }

        public double FilterAlpha { get; set; }

        public double IFBW { get; set; }

        /// <summary>Offset of the channel from the receiver's frequency.</summary>
        public double OffsetFrequency { get; set; }

        public double AcquistionTime { get; set; }

        /// <summary>
        /// MemberwiseClone makes a field-by-field copy, so the copy's properties can be changed
        /// without touching the original. AcquisitionInfo.Clone calls this on each element of
        /// Channels.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            ChannelInfo other = obj as ChannelInfo;
            // The as cast turns null, or an object of any other type, into null, so both give
            // false. Otherwise all six properties must match exactly with ==, so bandwidths that
            // differ only by a rounding step make the channels unequal.
            return other != null && FilterType == other.FilterType && FilterBw == other.FilterBw && FilterAlpha == other.FilterAlpha &&
                   IFBW == other.IFBW && OffsetFrequency == other.OffsetFrequency && AcquistionTime == other.AcquistionTime;
        }

        public override int GetHashCode()
        {
            // Combines only FilterBw and OffsetFrequency, both of which Equals compares, so equal
            // channels produce the same hash. Channels that differ only in filter type, alpha,
            // IFBW or time collide, which is allowed but makes hash lookups slower.
            return FilterBw.GetHashCode() ^ OffsetFrequency.GetHashCode();
        }
    }

    /// <summary>How a measurement acquires: its acquisition, channels (the main channel first) and FFT or spectrum settings.</summary>
    [Serializable]
    public class AcquisitionInfo : ICloneable
    {
        /// <summary>
        /// A new AcquisitionInfo starts with FftLength 0, null Channels and every spectrum setting
        /// at zero.
        /// </summary>
        public AcquisitionMode AcquisitionMode { get; set; }

        /// <summary>
        /// Equals compares this array position by position, so the same channels in another order
        /// make two acquisitions unequal.
        /// </summary>
        public ChannelInfo[] Channels { get; set; }

        public int FftLength { get; set; }

        public FFTWindowShape FFTWindowShape { get; set; }

        public IQUnitsEnum IqUnits { get; set; }

        public double SpectrumRbw { get; set; }

        public double SpectrumSpan { get; set; }

        public VBWAverageType SpectrumAvgType { get; set; }

        public double SpectrumAvgTime { get; set; }

        public int SpectrumAvgNum { get; set; }

        public double SpectrumFftOverlap { get; set; }

        public object Clone()
        {
            // MemberwiseClone copies every property but leaves the copy pointing at the same
            // Channels array as the original.
            AcquisitionInfo clone = (AcquisitionInfo)MemberwiseClone();
            // The array is rebuilt from a clone of each channel, so editing the copy's channels
            // leaves the original untouched. A null array stays null, while a null element throws
            // when Clone is called on it.
            clone.Channels = Channels == null ? null : Array.ConvertAll(Channels, c => (ChannelInfo)c.Clone());
            return clone;
        }

        public override bool Equals(object obj)
        {
            AcquisitionInfo other = obj as AcquisitionInfo;
            // The two Channels arrays match when they are the same reference, which covers both
            // being null. They also match when both are non-null and SequenceEqual finds equal
            // lengths with ChannelInfo.Equals true at each index. One null array and one non-null
            // array give false.
            return other != null && AcquisitionMode == other.AcquisitionMode && FftLength == other.FftLength &&
                   FFTWindowShape == other.FFTWindowShape && IqUnits == other.IqUnits && SpectrumRbw == other.SpectrumRbw &&
                   SpectrumSpan == other.SpectrumSpan && SpectrumAvgType == other.SpectrumAvgType && SpectrumAvgTime == other.SpectrumAvgTime &&
                   SpectrumAvgNum == other.SpectrumAvgNum && SpectrumFftOverlap == other.SpectrumFftOverlap &&
                   (Channels == other.Channels || (Channels != null && other.Channels != null && System.Linq.Enumerable.SequenceEqual(Channels, other.Channels)));
        }

        public override int GetHashCode()
        {
            // Hashes AcquisitionMode and FftLength, both of which Equals compares, so equal
            // acquisitions hash alike. For example, Spectrum (1) with FftLength 1024 gives 1 ^
            // 1024 = 1025.
            return AcquisitionMode.GetHashCode() ^ FftLength;
        }
    }

    /// <summary>One of the source's three trigger outputs.</summary>
    [Serializable]
    public class TriggerOutputInfo
    {
        public bool TriggerOutEnable { get; set; }

        public TriggerOutType TriggerOutRoute { get; set; }

        public bool TriggerOutSync { get; set; }

        /// <summary>The ARB marker the output sends.</summary>
        public int TriggerOutMarkerRouting { get; set; }

        public TriggerOutPolarity TriggerOutPolarity { get; set; }

        public double TriggerOutPulseWidth { get; set; }

        public TriggerOutMode TriggerOutMode { get; set; }
    }

    /// <summary>
    /// Properties without an initializer start at their type's default: 0, false, null, or the enum
    /// member whose value is 0. A new request therefore has OperationMode ArbOperations,
    /// ActionMethod None, LoadWaveformType File, ArbPlayType FullFile, UsbAction GetDevsName and
    /// PacketLicenseActives LockSlot.
    /// </summary>
    [Serializable]
    public class PowerServoParameters : PhysicsParameters
    {
        public OperationMode OperationMode { get; set; }

        public bool MultiThreadEnable { get; set; }

        // UsbDevs
        public UsbActionStatus UsbAction { get; set; }

        public string UsbConnecttDevs { get; set; }

        public string UsbDisConnectDevs { get; set; }

        // SetValue and GetValue: the key is "SOURCE name" or "RECEIVER name"
        public string SetGetValueKey { get; set; }

        public string SetValue { get; set; }

        // ArbOperations
        public ActionMethodEnum ActionMethod { get; set; }

        public LoadArbEnum LoadWaveformType { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null, so reading it before it is assigned does not
        /// give null.
        /// </summary>
        public string WaveformReferenceName { get; set; } = "";

        public string WaveformFilePath { get; set; }

        public string WaveformId { get; set; }

        /// <summary>First sample of a FileShort load.</summary>
        public long StartOffset { get; set; }

        /// <summary>Samples of a FileShort load.</summary>
        public long LengthToLoad { get; set; }

        public double MinPower { get; set; }

        public double MaxPower { get; set; }

        public double RampArbDuration { get; set; }

        public double RampArbSampleRate { get; set; }

        /// <summary>Interleaved I and Q, full scale 1.</summary>
        public double[] ArbDoubles { get; set; }

        public float[] ArbFloats { get; set; }

        public short[] ArbShorts { get; set; }

        /// <summary>Marker bits of each sample; bit n-1 is marker n.</summary>
        public byte[] ArbMarkers { get; set; }

        /// <summary>The marker that blanks the RF output, 0 for none.</summary>
        public int ArbRfBlankingMarker { get; set; }

        public double ArbSampleRate { get; set; }

        public double ArbRmsValue { get; set; }

        public double ArbScaleFactor { get; set; }

        public double ArbPlayDuration { get; set; }

        public ArbPlayStartEvent ArbPlayStartEvent { get; set; }

        public ArbPlayType ArbPlayType { get; set; }

        // the VSG
        public bool GeneratePulseArbSequence { get; set; }

        public bool GeneratePulseArbSequenceAlign10MHz { get; set; }

        public double LeadTime { get; set; }

        public double DutyCycle { get; set; }

        public double VsgCenterFreq { get; set; }

        public double VsgOffsetFreq { get; set; }

        public CRFSourceRFIO SignalOutput { get; set; }

        public double OutputPower { get; set; }

        public bool OutputEnable { get; set; }

        public bool ModulationEnable { get; set; }

        public bool ArbStateEnable { get; set; }

        public BasebandPowerMode BasebandPowerMode { get; set; }

        public double UserDefinePower { get; set; }

        public bool RFBlank { get; set; }

        public double BasebandDelay { get; set; }

        public double BasebandGainBalance { get; set; }

        public bool StartPlaybackOn10MHzClock { get; set; }

        public bool IM3OptimizationSwitch { get; set; }

        public OptimizationMode VsgWorkOptimization { get; set; }

        public bool VsgTriggerEnabled { get; set; }

        public TriggerSource VsgTriggerSource { get; set; }

        public double VsgTriggerDelay { get; set; }

        public double VsgTriggerHoldoff { get; set; }

        public double VsgTriggerLevel { get; set; }

        public TriggerSlope VsgTriggerSlope { get; set; }

        public TriggerTermination VsgTriggerTermination { get; set; }

        public double VsgTriggerTimeout { get; set; }

        public TriggerTimeoutMode VsgTriggerTimeoutMode { get; set; }

        public TriggerInputMode VsgTriggerInputMode { get; set; }

        public double VsgTriggerPulseWidth { get; set; }

        public TriggerRoute VsgTriggerRouteOutDestination { get; set; }

        public CRFSPlaybackMode PlaybackMode { get; set; }

        public NextTriggerAction NextTriggerAction { get; set; }

        public bool ArbRestart { get; set; }

        /// <summary>The source's three trigger outputs.</summary>
        public TriggerOutputInfo[] TriggerOutputs { get; set; } = { new TriggerOutputInfo(), new TriggerOutputInfo(), new TriggerOutputInfo() };

        // the VSA
        public double VsaCenterFreq { get; set; }

        public double VsaOffsetFreq { get; set; }

        public SignalInput SignalInput { get; set; }

        public OptimizationMode VsaWorkOptimization { get; set; }

        public bool IFFilterAutoMode { get; set; }

        public IFTypes IFFilterType { get; set; }

        public bool NoiseFigurePath { get; set; }

        /// <summary>
        /// Accepts any IFrontEndSetup, such as a ModularFrontEndSetup or a ManualFrontEndSetup.
        /// Only ranging mode, nominal power and input power can be read without casting to the
        /// concrete class.
        /// </summary>
        public IFrontEndSetup FrontEndSetup { get; set; }

        public bool TriggerEnabled { get; set; }

        public TriggerSource TriggerSource { get; set; }

        public double TriggerDelay { get; set; }

        public double TriggerHoldoff { get; set; }

        public double TriggerLevel { get; set; }

        public TriggerSlope TriggerSlope { get; set; }

        public TriggerTermination TriggerTermination { get; set; }

        public double TriggerTimeout { get; set; }

        public TriggerTimeoutMode TriggerTimeoutMode { get; set; }

        public TriggerInputMode TriggerInputMode { get; set; }

        public TriggerRoute TriggerRouteOutDestination { get; set; }

        public TriggerRoute TriggerRouteInSource { get; set; }

        /// <summary>Stop and restart the ARB around each arm of a triggered acquisition.</summary>
        public bool RestartSourcePlayOnArm { get; set; }

        // the measurements
        public MeasurementActives MeasurementActives { get; set; }

        /// <summary>
        /// AcquisitionInfo is a reference type, so one instance assigned to two of these properties
        /// is shared, and a change made through one shows through the other. Use Clone to get an
        /// independent copy with its own channels.
        /// </summary>
        public AcquisitionInfo PowerServoAcquisitionInfo { get; set; }

        public AcquisitionInfo ACPRAcquisitionInfo { get; set; }

        public AcquisitionInfo HarmonicAcquisitionInfo { get; set; }

        public AcquisitionInfo IQAcquisitionInfo { get; set; }

        public AcquisitionInfo PowerAccumulationAcquisitionInfo { get; set; }

        public AcquisitionInfo PowerSpectrumAcquisitionInfo { get; set; }

        public AcquisitionInfo HwFftAcquisitionInfo { get; set; }

        public double TargetPout { get; set; }

        public double PoutMargin { get; set; }

        /// <summary>Highest source output power the servo may set, in dBm.</summary>
        public double OutputMaxLimit { get; set; }

        public double PowerServoHeadRoom { get; set; }

        public int AcprAvgNum { get; set; }

        /// <summary>ACPR relative to the servoed channel power rather than to the first channel.</summary>
        public bool UseChanPwrForRef { get; set; }

        public int MaxHarmNum { get; set; }

        // Peer2Peer
        public string VsgPeerToPeerReferenceName { get; set; }

        public PeerToPeerModulationType VsgPeerToPeerModulationType { get; set; }

        public PeerToPeerDataFormat VsgPeerToPeerDataFormat { get; set; }

        public long VsgPeerToPeerNumBytes { get; set; }

        public int VsgActivePeerToPeerPortIndex { get; set; }

        public int VsgPeerToPeerVisaSessionID { get; set; }

        public short VsgPeerToPeerSpace { get; set; }

        public long VsgPeerToPeerOffset { get; set; }

        public long VsgPeerToPeerLength { get; set; }

        public Guid VsaPeerToPeerCaptureID { get; set; }

        public long VsaPeerToPeerNumSamples { get; set; }

        public long VsaPeerToPeerStartSample { get; set; }

        public int VsaActivePeerToPeerPortIndex { get; set; }

        public int VsaPeerToPeerVisaSessionID { get; set; }

        public short VsaPeerToPeerSpace { get; set; }

        public long VsaPeerToPeerOffset { get; set; }

        public long VsaPeerToPeerLength { get; set; }

        // PacketLicense
        public PacketLicenseActives PacketLicenseActives { get; set; }

        public ushort SlotIndex { get; set; }

        public string DrectoryName { get; set; }

        public string FileName { get; set; }

        public string WaveformIdentifier { get; set; }
    }

    /// <summary>What a license slot of the source holds.</summary>
    [Serializable]
    public class PacketLicenseInfo
    {
        /// <summary>
        /// Stores the five values as given, nulls included. The setters are private and nothing
        /// else in the class writes to them, so the values are fixed once the constructor returns.
        /// </summary>
        public PacketLicenseInfo(ushort slotIndex, string waveformIdentifier, string fileName, string description, string notes)
        {
            SlotIndex = slotIndex;
            WaveformIdentifier = waveformIdentifier;
            FileName = fileName;
            Description = description;
            Notes = notes;
        }

        public ushort SlotIndex { get; private set; }
        public string WaveformIdentifier { get; private set; }
        public string FileName { get; private set; }
        public string Description { get; private set; }
        public string Notes { get; private set; }
    }

    /// <summary>
    /// This class has the same name as PowerRanging.CompleteEventArgs. Inside this namespace the
    /// name resolves to this class, because types of the enclosing namespace are found before those
    /// brought in by using directives. Code that imports both namespaces must qualify the name.
    /// Results that an operation does not set keep their defaults of 0, false or null.
    /// </summary>
    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        public bool MultiThreadCompleteEvent { get; private set; }
        /// <summary>
        /// This property, like every result below, has a private setter, so from outside the class
        /// it can be written only through its Set method.
        /// </summary>
        public void SetMultiThreadCompleteEvent(bool value) { MultiThreadCompleteEvent = value; }

        // times, in ms
        public double Time_SetupVsg { get; private set; }
        public void SetTime_SetupVsg(double value) { Time_SetupVsg = value; }
        public double Time_SetupVsa { get; private set; }
        public void SetTime_SetupVsa(double value) { Time_SetupVsa = value; }
        public double Time_SetVsaTestFreq { get; private set; }
        public void SetTime_SetVsaTestFreq(double value) { Time_SetVsaTestFreq = value; }
        public double Time_SetVsgTestFreq { get; private set; }
        public void SetTime_SetVsgTestFreq(double value) { Time_SetVsgTestFreq = value; }
        public double Time_PowerServo { get; private set; }
        public void SetTime_PowerServo(double value) { Time_PowerServo = value; }
        public double Time_AcprMeas { get; private set; }
        public void SetTime_AcprMeas(double value) { Time_AcprMeas = value; }

        // the ARB
        public double ArbSampleRate { get; private set; }
        public void SetArbSampleRate(double value) { ArbSampleRate = value; }
        public double ArbRmsValue { get; private set; }
        public void SetArbRmsValue(double value) { ArbRmsValue = value; }
        public double ArbScaleFactor { get; private set; }
        public void SetArbScaleFactor(double value) { ArbScaleFactor = value; }
        public string[] ArbCatalogContents { get; private set; }
        public void SetArbCatalogContents(string[] value) { ArbCatalogContents = value; }
        public long ArbAvailableMemory { get; private set; }
        public void SetArbAvailableMemory(long value) { ArbAvailableMemory = value; }
        public long ArbAllocatedMemory { get; private set; }
        public void SetArbAllocatedMemory(long value) { ArbAllocatedMemory = value; }
        public long ArbLargestBlockMemory { get; private set; }
        public void SetArbLargestBlockMemory(long value) { ArbLargestBlockMemory = value; }
        public bool VsgArbStateEnable { get; private set; }
        public void SetVsgArbStateEnable(bool value) { VsgArbStateEnable = value; }
        public bool VsgModulationEnable { get; private set; }
        public void SetVsgModulationEnable(bool value) { VsgModulationEnable = value; }

        // the power servo
        public double Pout_ChannelPower { get; private set; }
        public void SetPout_ChannelPower(double value) { Pout_ChannelPower = value; }
        public int ServoCount { get; private set; }
        public void SetServoCount(int value) { ServoCount = value; }
        public bool ServoPass { get; private set; }
        public void SetServoPass(bool value) { ServoPass = value; }
        public bool OverloadInServo { get; private set; }
        public void SetOverloadInServo(bool value) { OverloadInServo = value; }
        public double VsgRFPower { get; private set; }
        public void SetVsgRFPower(double value) { VsgRFPower = value; }
        public double VsgBasebandPower { get; private set; }
        public void SetVsgBasebandPower(double value) { VsgBasebandPower = value; }
        public IFTypes IFFilterType { get; private set; }
        public void SetIFFilterType(IFTypes value) { IFFilterType = value; }

        // the measurements
        public double[] AcprValue { get; private set; }
        /// <summary>
        /// Like the other array setters here, this keeps the caller's array rather than a copy, so
        /// later writes to that array show through AcprValue.
        /// </summary>
        public void SetAcprValue(double[] value) { AcprValue = value; }
        public bool[] AcprOverload { get; private set; }
        public void SetAcprOverload(bool[] value) { AcprOverload = value; }
        public double AcprRefValue { get; private set; }
        public void SetAcprRefValue(double value) { AcprRefValue = value; }
        public double[] HarmData { get; private set; }
        public void SetHarmData(double[] value) { HarmData = value; }
        public bool HarmOverload { get; private set; }
        public void SetHarmOverload(bool value) { HarmOverload = value; }
        public double PwrData { get; private set; }
        public void SetPwrData(double value) { PwrData = value; }
        public bool PwrOverload { get; private set; }
        public void SetPwrOverload(bool value) { PwrOverload = value; }
        public double[] IQData { get; private set; }
        public void SetIQData(double[] value) { IQData = value; }
        public bool IQOverload { get; private set; }
        public void SetIQOverload(bool value) { IQOverload = value; }
        public int IQAcqPoints { get; private set; }
        public void SetIQAcqPoints(int value) { IQAcqPoints = value; }
        public double[] SpectrumData { get; private set; }
        public void SetSpectrumData(double[] value) { SpectrumData = value; }
        public bool SpecOverload { get; private set; }
        public void SetSpecOverload(bool value) { SpecOverload = value; }
        public int SpectrumBins { get; private set; }
        public void SetSpectrumBins(int value) { SpectrumBins = value; }
        public double SpecFreqStart { get; private set; }
        public void SetSpecFreqStart(double value) { SpecFreqStart = value; }
        public double SpecFreqDelta { get; private set; }
        public void SetSpecFreqDelta(double value) { SpecFreqDelta = value; }
        public double FftPwrData { get; private set; }
        public void SetFftPwrData(double value) { FftPwrData = value; }
        public bool FftPwrOverload { get; private set; }
        public void SetFftPwrOverload(bool value) { FftPwrOverload = value; }
        public double[] RawFftData { get; private set; }
        public void SetRawFftData(double[] value) { RawFftData = value; }
        public int ActualFftSize { get; private set; }
        public void SetActualFftSize(int value) { ActualFftSize = value; }

        // Peer2Peer
        public string[] VsgAvailablePeerToPeerPorts { get; private set; }
        public void SetVsgAvailablePeerToPeerPorts(string[] value) { VsgAvailablePeerToPeerPorts = value; }
        public long VsgPeerToPeerNumBytes { get; private set; }
        public void SetVsgPeerToPeerNumBytes(long value) { VsgPeerToPeerNumBytes = value; }
        public PeerToPeerModulationType VsgPeerToPeerModulationType { get; private set; }
        public void SetVsgPeerToPeerModulationType(PeerToPeerModulationType value) { VsgPeerToPeerModulationType = value; }
        public PeerToPeerDataFormat VsgPeerToPeerDataformat { get; private set; }
        public void SetVsgPeerToPeerDataformat(PeerToPeerDataFormat value) { VsgPeerToPeerDataformat = value; }
        public string[] VsaAvailablePeerToPeerPorts { get; private set; }
        public void SetVsaAvailablePeerToPeerPorts(string[] value) { VsaAvailablePeerToPeerPorts = value; }
        public PeerToPeerDataFormat VsaPeerToPeerDataFormat { get; private set; }
        public void SetVsaPeerToPeerDataFormat(PeerToPeerDataFormat value) { VsaPeerToPeerDataFormat = value; }
        public double VsaPeerToPeerScalFactor { get; private set; }
        public void SetVsaPeerToPeerScalFactor(double value) { VsaPeerToPeerScalFactor = value; }
        public bool VsaPeerToPeerOverload { get; private set; }
        public void SetVsaPeerToPeerOverload(bool value) { VsaPeerToPeerOverload = value; }
        public long VsaPeerToPeerNumBytes { get; private set; }
        public void SetVsaPeerToPeerNumBytes(long value) { VsaPeerToPeerNumBytes = value; }

        // PacketLicense, UsbDevs, GetValue
        public PacketLicenseInfo PacketLicenseInfo { get; private set; }
        public void SetPacketLicenseInfo(PacketLicenseInfo value) { PacketLicenseInfo = value; }
        public string Summary { get; private set; }
        public void SetSummary(string value) { Summary = value; }
        public string[] UsbDevsName { get; private set; }
        public void SetUsbDevsName(string[] value) { UsbDevsName = value; }
        public string ConnectStatus { get; private set; }
        public void SetConnectStatus(string value) { ConnectStatus = value; }
        public string DisConnectStatus { get; private set; }
        public void SetDisConnectStatus(string value) { DisConnectStatus = value; }
        public string GetValue { get; private set; }
        public void SetGetValue(string value) { GetValue = value; }
    }

    /// <summary>
    /// Shares its name with PowerRanging.CompleteEventHandler, and within this namespace the name
    /// resolves to this delegate. Because args is typed object, a handler casts it to the result
    /// class it expects.
    /// </summary>
    public delegate void CompleteEventHandler(object sender, object args);

    /// <summary>
    /// Every Add method has a matching Remove method that takes the same handler and Guid, so a
    /// caller needs both values again to unregister.
    /// </summary>
    public interface IPowerServoEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        /// <summary>
        /// Triggered uses the standard EventHandler, while the wait-for-trigger and waiting-to-arm
        /// events each take their own delegate type.
        /// </summary>
        void AddTriggeredEventHandler(EventHandler handler, Guid guid);
        void RemoveTriggeredEventHandler(EventHandler handler, Guid guid);
        void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid);
        void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid);
        void AddWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler handler, Guid guid);
        void RemoveWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler handler, Guid guid);
    }
}
