/*
 * Defines a list sequence acquisition as plain serializable data. ListSequenceParameters holds the
 * settings for the whole sequence and one ListSequenceAcquisitionInfo per step, and a step may
 * hold PowerAccumulationInfo entries of its own. Step results are AcquisitionResults objects. They
 * arrive one at a time in AcquisitionCompleteEventArgs or all together in CompleteEventArgs. Their
 * public properties only read, so the producer fills each value through the matching Set method.
 * ListSequenceRequest wraps a single ListSequenceParameters instance: some of its properties read
 * and write that instance, and others stay on the request. IListSequenceEventsAlgorithm3 lists Add
 * and Remove pairs that register each handler together with a Guid.
 */
using System;
using Agilent.ObtPhysics;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSPlay;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.SAPhysics.ListSequence
{
    /// <summary>What a step captures. Versions name the capture with power accumulations Time and Rect.</summary>
    public enum CaptureType
    {
        /// <summary>
        /// Value 0, so a new step's CaptureType starts as Normal.
        /// </summary>
        Normal,
        /// <summary>
        /// Value 1.
        /// </summary>
        PowerAccumulation,
        /// <summary>
        /// Time has the same value as PowerAccumulation, so a test against Time or Rect matches
        /// exactly the steps that PowerAccumulation matches. Because the value is shared,
        /// converting it back to a name cannot say which of the three names was meant.
        /// </summary>
        Time = PowerAccumulation,
        /// <summary>
        /// Rect is also 1. A member added after it with no explicit value would take 2.
        /// </summary>
        Rect = PowerAccumulation
    }

    /// <summary>Channels of a list sequence capture: Minimum holds nothing, Operational the step's I/Q.</summary>
    public enum CapFlags
    {
        /// <summary>
        /// Value 0, the default of a CapFlags field.
        /// </summary>
        Minimum,
        Operational
    }

    [Serializable]
    public partial class ListSequenceParameters : PhysicsParameters
    {
        /// <summary>
        /// ListSequenceRequest.UseExternalSwitchBox writes this same property.
        /// </summary>
        public bool UseExternalSwitchBox { get; set; }

        /// <summary>Steps switch the signal input as each step names it.</summary>
        public bool SequencedInput { get; set; }

        /// <summary>
        /// This count is held apart from the length of ListSequenceAcquisitionInfo. The type does
        /// not derive either one from the other.
        /// </summary>
        public int NumAcquisitions { get; set; }

        /// <summary>The steps of the sequence.</summary>
        public ListSequenceAcquisitionInfo[] ListSequenceAcquisitionInfo { get; set; }

        /// <summary>Handle of the HadsHW or ListSequence resource lock.</summary>
        public Guid ResourceHandle { get; set; }

        /// <summary>
        /// ListSequenceRequest.FrequencyReferenceSource writes this same property.
        /// </summary>
        public FrequencyReferenceType FrequencyReferenceSource { get; set; }

        /// <summary>
        /// ListSequenceRequest has no property for this one or for SequencedInput, so a caller sets
        /// them through the request's PhysicsParameters.
        /// </summary>
        public double ExternalReferenceFrequency { get; set; }

        /// <summary>The client's buffers that steps' captures are read into as they complete.</summary>
        public DataMarshallingObject DataMarshallingObject { get; set; }
    }

    /// <summary>One step of a list sequence.</summary>
    [Serializable]
    public partial class ListSequenceAcquisitionInfo
    {
        /// <summary>Id of the capture the step is stored as.</summary>
        public Guid AcquisitionId { get; set; }

        /// <summary>
        /// A new step starts as Normal (0). Setting Time or Rect stores the same value as
        /// PowerAccumulation.
        /// </summary>
        public CaptureType CaptureType { get; set; }

        public double AcquisitionTime { get; set; }

        /// <summary>Time after the step before the next one starts.</summary>
        public double AcquisitionRecovery { get; set; }

        /// <summary>
        /// This count is held apart from the length of PowerAccumulationInfo. The type does not tie
        /// the two together.
        /// </summary>
        public int NumPowerAccumulations { get; set; }

        /// <summary>
        /// Each entry carries its own IFBW, SampleTime and channel filter settings, separate from
        /// the step-level values of the same names below.
        /// </summary>
        public PowerAccumulationInfo[] PowerAccumulationInfo { get; set; }

        public double CenterFrequency { get; set; }

        /// <summary>IF bandwidth, or 0 to sample at 1 / SampleTime.</summary>
        public double IFBW { get; set; }

        public double SampleTime { get; set; }

        public double ChannelFilterAlpha { get; set; }

        public double ChannelFilterBandwidth { get; set; }

        public double ChannelFilterDelay { get; set; }

        public ChannelFilterShapeEnum ChannelFilterShape { get; set; }

        /// <summary>
        /// Stored separately from the length of ChannelFilterTaps. Nothing here sets one from the
        /// other.
        /// </summary>
        public int ChannelFilterTapCount { get; set; }

        public double[] ChannelFilterTaps { get; set; }

        public TriggerSource TriggerSource { get; set; }

        public double TriggerDelay { get; set; }

        public double TriggerLevel { get; set; }

        public TriggerSlope TriggerSlope { get; set; }

        public double TriggerTimeout { get; set; }

        public double TriggerGlitchMaskHigh { get; set; }

        public double TriggerGlitchMaskLow { get; set; }

        public TriggerOutType Trigger1Output { get; set; }

        public TriggerOutPolarity Trigger1OutputPolarity { get; set; }

        public bool InternalTriggerOutput { get; set; }

        public bool SignalPathOptimization { get; set; }

        /// <summary>
        /// The property is typed by an interface. Whatever object is assigned must itself be
        /// serializable for the [Serializable] step to serialize.
        /// </summary>
        public IFrontEndSetup FrontEndSetup { get; set; }

        public PreAmpMode PreAmpMode { get; set; }

        public double ElecAttenuation { get; set; }

        public bool ElecAttBypass { get; set; }

        /// <summary>
        /// This is the step's own input. ListSequenceRequest.SignalInput is a separate property,
        /// and nothing here copies it into a step.
        /// </summary>
        public SignalInput SignalInput { get; set; }

        /// <summary>
        /// Separate from ListSequenceRequest.AutoFeGainMode, which is kept on the request alone.
        /// </summary>
        public double AutoFeGain { get; set; }

        public double TriggerHoldoff { get; set; }

        /// <summary>The source port the step's signal comes from.</summary>
        public CRFSourceRFIO SourceOutput { get; set; }
    }

    /// <summary>One power accumulation of a step: the mean power over PowerAccTime from PowerAccDelay on.</summary>
    [Serializable]
    public partial class PowerAccumulationInfo
    {
        /// <summary>IF bandwidth, or 0 to sample at 1 / SampleTime.</summary>
        public double IFBW { get; set; }

        /// <summary>
        /// Per the IFBW comment above, this value sets the sample rate when IFBW is 0.
        /// </summary>
        public double SampleTime { get; set; }

        /// <summary>Start of the accumulation after the start of the step.</summary>
        public double PowerAccDelay { get; set; }

        public double PowerAccTime { get; set; }

        public double ChannelFilterAlpha { get; set; }

        public double ChannelFilterBandwidth { get; set; }

        public double ChannelFilterDelay { get; set; }

        public ChannelFilterShapeEnum ChannelFilterShape { get; set; }

        /// <summary>
        /// Stored separately from the length of ChannelFilterTaps, as it is on the step.
        /// </summary>
        public int ChannelFilterTapCount { get; set; }

        public double[] ChannelFilterTaps { get; set; }
    }

    /// <summary>Results of one step.</summary>
    [Serializable]
    public partial class AcquisitionResults
    {
        /// <summary>
        /// Each field keeps its default (0, false, Guid.Empty or null) until its Set method is
        /// called. The getters below return the fields and compute nothing.
        /// </summary>
        private int m_AcquisitionPoints;
        private double m_ActualAcqTime;
        private double m_ActualIFBW;
        private double m_SampleInterval;
        private double m_MinAcqRecovery;
        private bool m_ADCOverRange;
        private double m_TriggerInterpolatorTime;
        private Guid m_CaptureId;
        private double m_MinNegTriggerDelay;
        private double m_MinNegTriggerDelayForPwrAccumulation;
        /// <summary>
        /// The per-accumulation arrays hold whatever references their setters were given. A later
        /// write by the caller to one of those arrays shows through the getter. The type does not
        /// check that the arrays have equal lengths.
        /// </summary>
        private double[] m_PowerAccumulations;
        private bool[] m_PwrAccADCOverRange;
        private double[] m_ActualPwrAccIFBW;
        private double[] m_ActualPwrAccSampleInterval;
        private double[] m_ActualPwrAccTime;
        private double[] m_MinPwrAccRecovery;

        public int AcquisitionPoints
        {
            get { return m_AcquisitionPoints; }
        }

        public double ActualAcqTime
        {
            get { return m_ActualAcqTime; }
        }

        public double ActualIFBW
        {
            get { return m_ActualIFBW; }
        }

        public double SampleInterval
        {
            get { return m_SampleInterval; }
        }

        public double MinAcqRecovery
        {
            get { return m_MinAcqRecovery; }
        }

        public bool ADCOverRange
        {
            get { return m_ADCOverRange; }
        }

        public double TriggerInterpolatorTime
        {
            get { return m_TriggerInterpolatorTime; }
        }

        /// <summary>The capture the step is stored as.</summary>
        public Guid CaptureId
        {
            get { return m_CaptureId; }
        }

        public double MinNegTriggerDelay
        {
            get { return m_MinNegTriggerDelay; }
        }

        public double MinNegTriggerDelayForPwrAccumulation
        {
            get { return m_MinNegTriggerDelayForPwrAccumulation; }
        }

        /// <summary>Power of each accumulation, in dBm.</summary>
        public double[] PowerAccumulations
        {
            get { return m_PowerAccumulations; }
        }

        public bool[] PwrAccADCOverRange
        {
            get { return m_PwrAccADCOverRange; }
        }

        public double[] ActualPwrAccIFBW
        {
            get { return m_ActualPwrAccIFBW; }
        }

        public double[] ActualPwrAccSampleInterval
        {
            get { return m_ActualPwrAccSampleInterval; }
        }

        public double[] ActualPwrAccTime
        {
            get { return m_ActualPwrAccTime; }
        }

        public double[] MinPwrAccRecovery
        {
            get { return m_MinPwrAccRecovery; }
        }

        /// <summary>
        /// Each Set method assigns its field and does nothing else. No range check is made, so
        /// zero, negative or mismatched values are stored exactly as passed.
        /// </summary>
        public void SetAcquisitionPoints(int acquisitionPoints)
        {
            m_AcquisitionPoints = acquisitionPoints;
        }

        public void SetActualAcqTime(double actualAcqTime)
        {
            m_ActualAcqTime = actualAcqTime;
        }

        public void SetActualIFBW(double actualIFBW)
        {
            m_ActualIFBW = actualIFBW;
        }

        public void SetSampleInterval(double sampleInterval)
        {
            m_SampleInterval = sampleInterval;
        }

        public void SetMinAcqRecovery(double minAcqRecovery)
        {
            m_MinAcqRecovery = minAcqRecovery;
        }

        public void SetADCOverRange(bool aDCOverRange)
        {
            m_ADCOverRange = aDCOverRange;
        }

        public void SetTriggerInterpolatorTime(double triggerInterpolatorTime)
        {
            m_TriggerInterpolatorTime = triggerInterpolatorTime;
        }

        public void SetCaptureId(Guid captureId)
        {
            m_CaptureId = captureId;
        }

        public void SetMinNegTriggerDelay(double minNegTriggerDelay)
        {
            m_MinNegTriggerDelay = minNegTriggerDelay;
        }

        public void SetMinNegTriggerDelayForPwrAccumulation(double minNegTriggerDelayForPwrAccumulation)
        {
            m_MinNegTriggerDelayForPwrAccumulation = minNegTriggerDelayForPwrAccumulation;
        }

        /// <summary>
        /// Keeps the caller's array reference, not a copy.
        /// </summary>
        public void SetPowerAccumulations(double[] powerAccumulations)
        {
            m_PowerAccumulations = powerAccumulations;
        }

        public void SetPwrAccADCOverRange(bool[] pwrAccADCOverRange)
        {
            m_PwrAccADCOverRange = pwrAccADCOverRange;
        }

        public void SetActualPwrAccIFBW(double[] actualPwrAccIFBW)
        {
            m_ActualPwrAccIFBW = actualPwrAccIFBW;
        }

        public void SetActualPwrAccSampleInterval(double[] actualPwrAccSampleInterval)
        {
            m_ActualPwrAccSampleInterval = actualPwrAccSampleInterval;
        }

        public void SetActualPwrAccTime(double[] actualPwrAccTime)
        {
            m_ActualPwrAccTime = actualPwrAccTime;
        }

        public void SetMinPwrAccRecovery(double[] minPwrAccRecovery)
        {
            m_MinPwrAccRecovery = minPwrAccRecovery;
        }
    }

    [Serializable]
    public partial class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>
        /// Stays null until SetAcquisitions is called, and then holds the array reference that was
        /// passed.
        /// </summary>
        private AcquisitionResults[] m_Acquisitions;
        /// <summary>
        /// This flag is separate from every AcquisitionResults.ADCOverRange. Setting it neither
        /// reads nor changes those per-step flags.
        /// </summary>
        private bool m_ADCOverRange;
        private IFTypes m_ActualIFType;

        public AcquisitionResults[] Acquisitions
        {
            get { return m_Acquisitions; }
        }

        public bool ADCOverRange
        {
            get { return m_ADCOverRange; }
        }

        public IFTypes ActualIFType
        {
            get { return m_ActualIFType; }
        }

        public void SetAcquisitions(AcquisitionResults[] acquisitions)
        {
            m_Acquisitions = acquisitions;
        }

        public void SetADCOverRange(bool aDCOverRange)
        {
            m_ADCOverRange = aDCOverRange;
        }

        public void SetActualIFType(IFTypes actualIFType)
        {
            m_ActualIFType = actualIFType;
        }
    }

    /// <summary>A step of the sequence is complete.</summary>
    [Serializable]
    public partial class AcquisitionCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Starts at 0 and keeps that value until SetIndex is called. 0 is also the first step's
        /// index, so an unset Index looks the same as step 0.
        /// </summary>
        private int m_Index;
        private AcquisitionResults m_Result;

        /// <summary>Index of the step.</summary>
        public int Index
        {
            get { return m_Index; }
        }

        public AcquisitionResults Result
        {
            get { return m_Result; }
        }

        public void SetIndex(int index)
        {
            m_Index = index;
        }

        public void SetResult(AcquisitionResults result)
        {
            m_Result = result;
        }
    }

    /// <summary>
    /// The args parameter is typed object, so a handler must cast it to the event-args type it
    /// expects.
    /// </summary>
    public delegate void CompleteEventHandler(object sender, object args);

    /// <summary>
    /// Has the same signature as CompleteEventHandler, but the two delegate types do not convert to
    /// each other.
    /// </summary>
    public delegate void AcquisitionCompleteEventHandler(object sender, object args);

    /// <summary>
    /// Every Add takes the handler together with a Guid, and its Remove takes the same pair.
    /// SequencePrepared and Triggered use the plain EventHandler. WaitForTrigger and
    /// WaitingToArmTrigger use their own delegate types.
    /// </summary>
    public interface IListSequenceEventsAlgorithm3
    {
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void AddAcquisitionCompleteEventHandler(AcquisitionCompleteEventHandler handler, Guid guid);
        void RemoveAcquisitionCompleteEventHandler(AcquisitionCompleteEventHandler handler, Guid guid);
        void AddSequencePreparedEventHandler(EventHandler handler, Guid guid);
        void RemoveSequencePreparedEventHandler(EventHandler handler, Guid guid);
        void AddTriggeredEventHandler(EventHandler handler, Guid guid);
        void RemoveTriggeredEventHandler(EventHandler handler, Guid guid);
        void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid);
        void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid);
        void AddWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler handler, Guid guid);
        void RemoveWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler handler, Guid guid);
    }

    /// <summary>
    /// A client's ListSequence request: its parameters, set through the request's properties. The settings
    /// this version's ListSequence does not take are kept by the request only.
    /// </summary>
    public partial class ListSequenceRequest
    {
        /// <summary>
        /// The field initializer creates a DataMarshallingObject, so a new request's
        /// DataMarshallingObject is not null. The field is readonly, so this one instance lasts for
        /// the request's whole life.
        /// </summary>
        private readonly ListSequenceParameters m_Parameters = new ListSequenceParameters { DataMarshallingObject = new DataMarshallingObject() };

        /// <summary>
        /// Returns the instance itself, not a copy. Anything set through the forwarding properties
        /// below is seen here at once.
        /// </summary>
        public ListSequenceParameters PhysicsParameters
        {
            get { return m_Parameters; }
        }

        /// <summary>
        /// This property and the five after it read and write m_Parameters directly. None of them
        /// keeps a value on the request.
        /// </summary>
        public int NumAcquisitions
        {
            get { return m_Parameters.NumAcquisitions; }
            set { m_Parameters.NumAcquisitions = value; }
        }

        public ListSequenceAcquisitionInfo[] ListSequenceAcquisitionInfo
        {
            get { return m_Parameters.ListSequenceAcquisitionInfo; }
            set { m_Parameters.ListSequenceAcquisitionInfo = value; }
        }

        /// <summary>
        /// Assigning here replaces the instance made in the field initializer. A null value is
        /// stored as given.
        /// </summary>
        public DataMarshallingObject DataMarshallingObject
        {
            get { return m_Parameters.DataMarshallingObject; }
            set { m_Parameters.DataMarshallingObject = value; }
        }

        public Guid ResourceHandle
        {
            get { return m_Parameters.ResourceHandle; }
            set { m_Parameters.ResourceHandle = value; }
        }

        public FrequencyReferenceType FrequencyReferenceSource
        {
            get { return m_Parameters.FrequencyReferenceSource; }
            set { m_Parameters.FrequencyReferenceSource = value; }
        }

        public bool UseExternalSwitchBox
        {
            get { return m_Parameters.UseExternalSwitchBox; }
            set { m_Parameters.UseExternalSwitchBox = value; }
        }

        /// <summary>
        /// From here on the properties are auto-properties kept on the request alone.
        /// ListSequenceParameters does not carry them, so PhysicsParameters does not reflect them.
        /// </summary>
        public bool DCCoupled { get; set; }

        public IFTypes IFType { get; set; }

        public bool IFWideMax { get; set; }

        public bool MechanicalAttenuatorBypass { get; set; }

        public double MechAttenuation { get; set; }

        public IQPairs.PreFilterEnable PreFilterEnable { get; set; }

        /// <summary>
        /// Separate from each step's ListSequenceAcquisitionInfo.SignalInput. Nothing shown copies
        /// this value into a step.
        /// </summary>
        public SignalInput SignalInput { get; set; }

        public bool UsePreselector { get; set; }

        /// <summary>
        /// A bool kept on the request alone. Each step's AutoFeGain is a separate double.
        /// </summary>
        public bool AutoFeGainMode { get; set; }
    }
}
