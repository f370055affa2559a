/*
 * Declares the IQPairs acquisition types: a request, its parameters, its result and its events.
 * IQPairsRequest owns one IQPairsParameters, starting at a 1 MHz IFBW and 1 ms AcquisitionTime.
 * Some request properties write through to that object, and PhysicsParameters exposes the same
 * instance to whatever runs the acquisition. The result arrives as CompleteEventArgs, whose values
 * are filled through its set methods. Handlers for completion, triggering, waiting for trigger and
 * waiting to arm are added and removed through the two event interfaces, each with a Guid.
 */
using System;
using Agilent.ObtPhysics;
using Agilent.Physics;
using static Agilent.Physics.DataSource;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.SAPhysics.IQPairs
{
    /// <summary>Format of the I/Q data: doubles (also named IQPairsDouble), floats, the client's buffers, or the ADC's samples.</summary>
    public enum DataFormat
    {
        /// <summary>
        /// Complex64, Double64 and IQPairsDouble are 0, Complex32 and Float32 are 1,
        /// ClientSideBuffers is 2 and ADCDirect is 3. Since 0 is the default, new parameters ask
        /// for Complex64 unless DataFormat is set.
        /// </summary>
        Complex64,
        Double64 = Complex64,
        IQPairsDouble = Complex64,
        Complex32,
        Float32 = Complex32,
        ClientSideBuffers,
        /// <summary>
        /// This member is separate from the ADCDirect bool in IQPairsParameters; setting either one
        /// leaves the other unchanged here.
        /// </summary>
        ADCDirect
    }

    /// <summary>Whether the receiver filters ahead of its digitizer.</summary>
    public enum PreFilterEnable
    {
        /// <summary>
        /// Auto is 0 and so is the default.
        /// </summary>
        Auto,
        PreFilterFiltered
    }

    /// <summary>One element of a hardware accelerated list I/Q acquisition.</summary>
    [Serializable]
    public partial class HWAccListIQInfo
    {
        /// <summary>
        /// Both values start at 0; HWAccListIQConfig holding these is null until set.
        /// </summary>
        public double EAtten { get; set; }

        public double Time { get; set; }
    }

    [Serializable]
    public partial class IQPairsParameters : PhysicsParameters
    {
        /// <summary>
        /// Starts at 0 Hz, on bare parameters and on a new IQPairsRequest alike, since the
        /// request's initializer sets only IFBW and AcquisitionTime.
        /// </summary>
        public double CenterFrequency { get; set; }

        /// <summary>IF bandwidth; the sample rate is 1.25 times it.</summary>
        public double IFBW { get; set; }

        /// <summary>Sample at exactly 1.25 IFBW rather than at a decimation of the maximum rate.</summary>
        public bool ArbitrarySampleRate { get; set; }

        public IFTypes IFType { get; set; }

        public double PreFilterBW { get; set; }

        /// <summary>I/Q pairs to acquire, or 0 to acquire for AcquisitionTime.</summary>
        public int AcquisitionPoints { get; set; }

        public double AcquisitionTime { get; set; }

        public DataFormat DataFormat { get; set; }

        /// <summary>The client's buffers a ClientSideBuffers request fills.</summary>
        public DataMarshallingObject DataMarshallingObject { get; set; }

        /// <summary>Acquire the ADC's real samples rather than I/Q.</summary>
        public bool ADCDirect { get; set; }

        /// <summary>Set the hardware up and resolve the settings without acquiring.</summary>
        public bool SetupOnly { get; set; }

        /// <summary>Store the acquisition in capture memory, to be read through CapturePlayback.</summary>
        public bool DeepCapture { get; set; }

        /// <summary>
        /// The Guids start as Guid.Empty until set.
        /// </summary>
        public Guid CaptureID { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null. FrontEndSetup, DataMarshallingObject,
        /// HWAccListIQConfig and SyncRouteConnectedModules all start null.
        /// </summary>
        public string CaptureName { get; set; } = "";

        /// <summary>Handle of the digitizer resource lock.</summary>
        public Guid ResourceHandle { get; set; }

        public IFrontEndSetup FrontEndSetup { get; set; }

        public LocationType DataSourceLocationType { get; set; }

        public TriggerSource TriggerSource { get; set; }

        public TriggerOutType Trigger1Output { get; set; }

        public bool ForceFrameTrigSync { get; set; }

        public PeriodTrigSyncSource FrameTriggerSync { get; set; }

        /// <summary>Elements of a hardware accelerated list I/Q acquisition.</summary>
        public HWAccListIQInfo[] HWAccListIQConfig { get; set; }

        public GateMethod GateMethod { get; set; }

        public GateType GateType { get; set; }

        public GateHoldOffMode GateHoldOffMode { get; set; }

        public double GateHoldOff { get; set; }

        public double ElecAttenuation { get; set; }

        public bool ExtendIfFlatness { get; set; }

        public AccumulationModeEnum AccumulationMode { get; set; }

        public LOMode LOMode { get; set; }

        public SyncConfig SyncRoute { get; set; }

        /// <summary>
        /// Null until set, and not checked against SyncRoute or SyncRouteGroup.
        /// </summary>
        public int[] SyncRouteConnectedModules { get; set; }

        public SyncRouteGroup SyncRouteGroup { get; set; }

        public FrequencyReferenceType FrequencyReferenceSource { get; set; }

        public double ExternalReferenceFrequency { get; set; }

        public bool UseExternalSwitchBox { get; set; }
    }

    [Serializable]
    public partial class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>
        /// Each field keeps its default until its set method runs. Args nobody filled therefore
        /// report AcquisitionPoints 0, Data and DataFloat null, and DataFormat Complex64.
        /// </summary>
        private int m_AcquisitionPoints;
        private double m_ActualAcqTime;
        private double[] m_Data;
        private float[] m_DataFloat;
        private int m_ChunkIndex;
        private int m_ChunkCount;
        private bool m_PredictSettings;
        private double m_ActualIFBW;
        private double m_SampleInterval;
        private IFTypes m_ActualIFType;
        private double m_ActualPreFilterBW;
        private bool m_RealNumbers;
        private bool m_InvertedSpectrum;
        private bool m_ADCOverRange;
        private double m_TriggerInterpolatorTime;
        private double m_SyncTriggerTime;
        private double m_AuxTriggerDelay;
        private DataFormat m_DataFormat;
        private double m_InputClippingLevel;
        private bool m_ExternalSwitchBoxUsed;
        private bool m_IFFlatnessExtended;
        private bool m_ExternalAmpCorApplied;

        public int AcquisitionPoints
        {
            get { return m_AcquisitionPoints; }
        }

        public double ActualAcqTime
        {
            get { return m_ActualAcqTime; }
        }

        /// <summary>Interleaved I, Q of a Complex64 request (real samples when RealNumbers).</summary>
        public double[] Data
        {
            // Returns the stored array itself, so a reader that changes its elements changes them
            // for every holder of these args.
            get { return m_Data; }
        }

        /// <summary>Interleaved I, Q of a Complex32 request.</summary>
        public float[] DataFloat
        {
            get { return m_DataFloat; }
        }

        /// <summary>
        /// ChunkIndex and ChunkCount are stored independently, and nothing checks that the index is
        /// below the count.
        /// </summary>
        public int ChunkIndex
        {
            get { return m_ChunkIndex; }
        }

        public int ChunkCount
        {
            get { return m_ChunkCount; }
        }

        /// <summary>The settings are predicted by a preview; nothing was acquired.</summary>
        public bool PredictSettings
        {
            // When true, the numeric results describe predicted settings, and the data arrays may
            // hold nothing.
            get { return m_PredictSettings; }
        }

        public double ActualIFBW
        {
            get { return m_ActualIFBW; }
        }

        public double SampleInterval
        {
            get { return m_SampleInterval; }
        }

        public IFTypes ActualIFType
        {
            get { return m_ActualIFType; }
        }

        public double ActualPreFilterBW
        {
            get { return m_ActualPreFilterBW; }
        }

        public bool RealNumbers
        {
            get { return m_RealNumbers; }
        }

        public bool InvertedSpectrum
        {
            get { return m_InvertedSpectrum; }
        }

        public bool ADCOverRange
        {
            get { return m_ADCOverRange; }
        }

        public double TriggerInterpolatorTime
        {
            get { return m_TriggerInterpolatorTime; }
        }

        public double SyncTriggerTime
        {
            get { return m_SyncTriggerTime; }
        }

        public double AuxTriggerDelay
        {
            get { return m_AuxTriggerDelay; }
        }

        public DataFormat DataFormat
        {
            get { return m_DataFormat; }
        }

        /// <summary>Input power that fills the receiver's full scale, in dBm.</summary>
        public double InputClippingLevel
        {
            get { return m_InputClippingLevel; }
        }

        public bool ExternalSwitchBoxUsed
        {
            get { return m_ExternalSwitchBoxUsed; }
        }

        public bool IFFlatnessExtended
        {
            get { return m_IFFlatnessExtended; }
        }

        public bool ExternalAmpCorApplied
        {
            get { return m_ExternalAmpCorApplied; }
        }

        /// <summary>
        /// Each set method stores its argument as given, with no check and no copy. The names mix
        /// lowercase set and uppercase Set prefixes, so callers must use each exact name.
        /// </summary>
        public void setAcquisitionPoints(int acquisitionPoints)
        {
            m_AcquisitionPoints = acquisitionPoints;
        }

        public void setActualAcqTime(double actualAcqTime)
        {
            m_ActualAcqTime = actualAcqTime;
        }

        /// <summary>
        /// Stores the caller's array reference, and does not clear DataFloat; setDataFloat likewise
        /// leaves Data alone.
        /// </summary>
        public void setData(double[] data)
        {
            m_Data = data;
        }

        public void setDataFloat(float[] dataFloat)
        {
            m_DataFloat = dataFloat;
        }

        public void setChunkIndex(int chunkIndex)
        {
            m_ChunkIndex = chunkIndex;
        }

        public void setChunkCount(int chunkCount)
        {
            m_ChunkCount = chunkCount;
        }

        public void setPredictSettings(bool predictSettings)
        {
            m_PredictSettings = predictSettings;
        }

        public void setActualIFBW(double actualIFBW)
        {
            m_ActualIFBW = actualIFBW;
        }

        public void setSampleInterval(double sampleInterval)
        {
            m_SampleInterval = sampleInterval;
        }

        public void setActualIFType(IFTypes actualIFType)
        {
            m_ActualIFType = actualIFType;
        }

        public void setActualPreFilterBW(double actualPreFilterBW)
        {
            m_ActualPreFilterBW = actualPreFilterBW;
        }

        public void setRealNumbers(bool realNumbers)
        {
            m_RealNumbers = realNumbers;
        }

        public void setInvertedSpectrum(bool invertedSpectrum)
        {
            m_InvertedSpectrum = invertedSpectrum;
        }

        public void setADCOverRange(bool aDCOverRange)
        {
            m_ADCOverRange = aDCOverRange;
        }

        public void setTriggerInterpolatorTime(double triggerInterpolatorTime)
        {
            m_TriggerInterpolatorTime = triggerInterpolatorTime;
        }

        /// <summary>
        /// Written with an uppercase Set, unlike its lowercase neighbours, as are the last four
        /// methods below.
        /// </summary>
        public void SetSyncTriggerTime(double syncTriggerTime)
        {
            m_SyncTriggerTime = syncTriggerTime;
        }

        public void setAuxTriggerDelay(double auxTriggerDelay)
        {
            m_AuxTriggerDelay = auxTriggerDelay;
        }

        public void setDataFormat(DataFormat dataFormat)
        {
            m_DataFormat = dataFormat;
        }

        public void SetInputClippingLevel(double inputClippingLevel)
        {
            m_InputClippingLevel = inputClippingLevel;
        }

        public void SetExternalSwitchBoxUsed(bool externalSwitchBoxUsed)
        {
            m_ExternalSwitchBoxUsed = externalSwitchBoxUsed;
        }

        public void SetIFFlatnessExtended(bool iFFlatnessExtended)
        {
            m_IFFlatnessExtended = iFFlatnessExtended;
        }

        public void SetExternalAmpCorApplied(bool externalAmpCorApplied)
        {
            m_ExternalAmpCorApplied = externalAmpCorApplied;
        }
    }

    /// <summary>
    /// Handlers receive args as object and cast it to this namespace's CompleteEventArgs. The type
    /// is distinct from the like-named delegates in HWCapability and LatchAccess.
    /// </summary>
    public delegate void CompleteEventHandler(object sender, object args);

    public interface IIQPairsEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        /// <summary>
        /// Triggered uses the plain EventHandler, unlike the two custom handler types around it.
        /// </summary>
        void AddTriggeredEventHandler(EventHandler handler, Guid guid);
        void RemoveTriggeredEventHandler(EventHandler handler, Guid guid);
        void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid);
        void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid);
    }

    /// <summary>
    /// An implementer of this interface provides all eight methods: the six inherited plus the
    /// waiting-to-arm pair.
    /// </summary>
    public interface IIQPairsEventsAlgorithm2 : IIQPairsEventsAlgorithm
    {
        void AddWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler handler, Guid guid);
        void RemoveWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler handler, Guid guid);
    }

    /// <summary>
    /// A client's IQPairs request: its parameters, set through the request's properties; a new request acquires
    /// 1 ms at an IF bandwidth of 1 MHz. The settings this version's IQPairs does not take are kept by the request only.
    /// </summary>
    public partial class IQPairsRequest
    {
        /// <summary>
        /// Readonly, so the request holds this one instance for its whole life. Everything except
        /// IFBW 1e6 and AcquisitionTime 1e-3 keeps its default, for example AcquisitionPoints 0,
        /// CenterFrequency 0 and DataFormat Complex64.
        /// </summary>
        private readonly IQPairsParameters m_Parameters = new IQPairsParameters { IFBW = 1e6, AcquisitionTime = 1e-3 };

        /// <summary>
        /// Returns the live object, so writes through it and through the wrapping properties below
        /// are seen both ways. For example, after request.CenterFrequency = 2e9,
        /// PhysicsParameters.CenterFrequency reads 2e9.
        /// </summary>
        public IQPairsParameters PhysicsParameters
        {
            get { return m_Parameters; }
        }

        public LocationType DataSourceLocationType
        {
            get { return m_Parameters.DataSourceLocationType; }
            set { m_Parameters.DataSourceLocationType = value; }
        }

        public double CenterFrequency
        {
            get { return m_Parameters.CenterFrequency; }
            set { m_Parameters.CenterFrequency = value; }
        }

        public bool UseExternalSwitchBox
        {
            get { return m_Parameters.UseExternalSwitchBox; }
            set { m_Parameters.UseExternalSwitchBox = value; }
        }

        public DataFormat DataFormat
        {
            get { return m_Parameters.DataFormat; }
            set { m_Parameters.DataFormat = value; }
        }

        /// <summary>
        /// These four auto-properties live on the request only. SignalInput and ExternalRxInSwitch
        /// share names with IQPairsParameters properties, yet setting request.SignalInput leaves
        /// PhysicsParameters.SignalInput unchanged.
        /// </summary>
        public bool IQAccuracyMode { get; set; }

        public SignalInput SignalInput { get; set; }

        public bool AutoFeGainMode { get; set; }

        public ExternalSignalInput ExternalRxInSwitch { get; set; }
    }
}
