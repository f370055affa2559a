/*
 * Declares the signal acquisition's return codes and the data types passed between the receiver
 * and its callers. These are delegates for the callbacks a list sequence raises, settings for
 * triggers and list sequence steps, and results for I/Q, ADC and list sequence acquisitions. A
 * list sequence config holds an array of step configs, each with an array of power accumulation
 * configs, and its result repeats that nesting with per-step and per-accumulation results. Apart
 * from the enum and delegates, the types hold auto-properties with no logic.
 * CapturePlaybackSettings alone sets its values in a constructor and keeps them read-only
 * afterwards.
 */
using System;
using Agilent.Physics;
using Agilent.SAPhysics.CapturePlayback;
using Agilent.SAPhysics.DSPSignal;
using Agilent.SAPhysics.ListSequence;
using Agilent.SAPhysics.PowerRanging;

namespace HADS
{
    /// <summary>Return codes of the receiver's signal acquisition, with the names of several versions.</summary>
    public enum SacqReturnCODE
    {
        /// <summary>
        /// With no explicit value the first member is 0, so ERR_SUCCESS, ERR_SACQ_OK and NO_ERROR
        /// all equal 0 and default(SacqReturnCODE) reads as success. Aliases are the same value, so
        /// == treats them as one code, but ToString on such a value may print any of its names.
        /// </summary>
        ERR_SUCCESS,
        ERR_SACQ_OK = ERR_SUCCESS,
        NO_ERROR = ERR_SUCCESS,
        /// <summary>
        /// A member without a value takes the previous member's value plus one: ERR_SACQ_FAIL is 1,
        /// ERR_ACQSTEPABORTED and its three aliases are 2, and ERR_TRIGGER_TIMEOUT and TimedOut are
        /// 3. Inserting a member changes the integer of every later member that has no explicit
        /// value.
        /// </summary>
        ERR_SACQ_FAIL,
        ERR_ACQSTEPABORTED,
        ERR_SACQ_ABORTED = ERR_ACQSTEPABORTED,
        Aborted = ERR_ACQSTEPABORTED,
        EARLY_RETURN = ERR_ACQSTEPABORTED,
        ERR_TRIGGER_TIMEOUT,
        TimedOut = ERR_TRIGGER_TIMEOUT
    }
}

namespace HADS.SigAcq
{
    /// <summary>
    /// Unlike the two delegates below, args is typed object rather than EventArgs, so a handler
    /// written as (object, EventArgs) cannot be bound to this delegate.
    /// </summary>
    public delegate void FireWaitForTriggerDelegate(object sender, object args);

    public delegate void FireTriggerDelegate(object sender, EventArgs args);

    public delegate void FireWaitingToArmTriggerDelegate(object sender, EventArgs args);

    /// <summary>Where the receiver reports errors into the executing request.</summary>
    public delegate void InsertErrorDelegate(ReportEnumType reportType, string message);

    /// <summary>Steps up to latestAcqAvailable have data; returns the last step whose capture is no longer in use.</summary>
    public delegate int DataAvailableDelegate(int latestAcqAvailable, int maxAcqComplete, SacqListSeqResult result);

    public delegate void SequencePreparedDelegate(object sender, EventArgs args);

    /// <summary>Step acqIndex of a list sequence is complete.</summary>
    public delegate void AcquisitionCompleteDelegate(int acqIndex);

    /// <summary>Settings the receiver resolves for an I/Q acquisition.</summary>
    public class SacqResolvedSettings
    {
        public double IfBandwidth { get; set; }

        public double SamplePeriod { get; set; }

        public IFTypes IfType { get; set; }

        public int NumberOfPoints { get; set; }
    }

    /// <summary>What every acquisition result reports besides its data.</summary>
    public class SacqBaseResult
    {
        public bool SpectralInversion { get; set; }

        public bool ADCOverRange { get; set; }

        public double TriggerDelayRemainderInSecs { get; set; }

        public double TriggerInterpTimeInSecs { get; set; }

        public double SyncTriggerDelayInSecs { get; set; }

        public double AuxTriggerDelayInSecs { get; set; }

        public IFTypes ActualIFType { get; set; }

        public bool IFFlatnessExtended { get; set; }
    }

    /// <summary>
    /// Adds the I/Q data to the flags of SacqBaseResult; SacqADCResult has the same sample period,
    /// bandwidth and point count but carries an ADCSignal and no ReceiverGainCompensation.
    /// </summary>
    public class SacqIQResult : SacqBaseResult
    {
        /// <summary>I/Q amplitude of the receiver's full scale: the factor from normalized samples to calibrated ones.</summary>
        public double ReceiverGainCompensation { get; set; }

        public IQSignal Signal { get; set; }

        public double ActualSamplePeriod { get; set; }

        public double ActualIFBW { get; set; }

        public int AcquiredPoints { get; set; }
    }

    public class SacqADCResult : SacqBaseResult
    {
        public ADCSignal Signal { get; set; }

        public double ActualSamplePeriod { get; set; }

        public double ActualIFBW { get; set; }

        public int AcquiredPoints { get; set; }
    }

    /// <summary>
    /// Has no members; SacqListSeqConfig derives from it.
    /// </summary>
    public class SacqBaseConfig
    {
    }

    /// <summary>A list sequence: its steps and the methods the receiver calls back while it runs.</summary>
    public class SacqListSeqConfig : SacqBaseConfig
    {
        /// <summary>
        /// The step count is stored apart from the Acquisitions array, and this class does not
        /// derive one from the other, so code that changes one has to set the other.
        /// </summary>
        public int NumAcquisitions { get; set; }

        public SacqListSeqAcqConfig[] Acquisitions { get; set; }

        public bool UseExternalSwitchBox { get; set; }

        public bool SequencedInputEnabled { get; set; }

        /// <summary>
        /// The three callbacks are plain delegate properties that start as null; step data, the
        /// prepared sequence and each completed step are reported through them.
        /// </summary>
        public DataAvailableDelegate DataAvailableMethod { get; set; }

        public SequencePreparedDelegate SequencePreparedMethod { get; set; }

        public AcquisitionCompleteDelegate AcquisitionCompleteMethod { get; set; }
    }

    public class SacqTriggerConfig
    {
        public bool UseSettled { get; set; }

        public double TriggerDelaySec { get; set; }

        public double GlitchMaskHigh { get; set; }

        public double GlitchMaskLow { get; set; }

        public bool TriggerSlopeInvert { get; set; }

        public double AutoTrigger { get; set; }

        public TriggerSource TriggerType { get; set; }

        public double TriggerLevel { get; set; }

        public double TriggerHoldoff { get; set; }

        public double FramePeriod { get; set; }

        public double FrameGlitchMaskLow { get; set; }

        public double FrameGlitchMaskHigh { get; set; }

        public PeriodTrigSyncSource FrameSyncMode { get; set; }

        public bool ForceFrameTrigSync { get; set; }

        public TriggerOutType Trigger1Output { get; set; }

        public TriggerOutPolarity Trigger1OutputPolarity { get; set; }

        public void SignalWaitForTriggerState(bool waiting)
        {
        }

        public void SignalTriggeredState(bool triggered)
        {
        }
    }

    /// <summary>One step of a list sequence.</summary>
    public class SacqListSeqAcqConfig
    {
        public Guid AcquisitionId { get; set; }

        public CaptureType CaptureType { get; set; }

        public double AcquisitionTime { get; set; }

        public double AcquisitionRecovery { get; set; }

        public double RecoveryAdjustment { get; set; }

        public double IFBW { get; set; }

        public double SampleRate { get; set; }

        public double SampleTime { get; set; }

        public int AcquisitionPoints { get; set; }

        /// <summary>Points captured: the acquisition points plus room for the trigger adjustment.</summary>
        public int AdjustedPoints { get; set; }

        public double ChannelFilterAlpha { get; set; }

        public double ChannelFilterBandwidth { get; set; }

        public double ChannelFilterDelay { get; set; }

        public ChannelFilterShapeEnum ChannelFilterShape { get; set; }

        public int ChannelFilterTapCount { get; set; }

        public double[] ChannelFilterTaps { get; set; }

        /// <summary>
        /// Each step carries its own trigger settings; Trigger1Output and Trigger1OutputPolarity
        /// appear both here and on SacqTriggerConfig, so a step has two places holding them.
        /// </summary>
        public SacqTriggerConfig TriggerConfig { get; set; }

        public TriggerOutType Trigger1Output { get; set; }

        public TriggerOutPolarity Trigger1OutputPolarity { get; set; }

        public bool InternalTriggerOutput { get; set; }

        public double CenterFrequency { get; set; }

        public bool SignalPathOptimization { get; set; }

        public IFrontEndSetup FrontEndSetup { get; set; }

        public bool FEGainModeAuto { get; set; }

        public double Power { get; set; }

        public double MixerLevelOffset { get; set; }

        public double PeakToAverage { get; set; }

        public double FEGainState { get; set; }

        public bool SameAsPrevFrontEnd { get; set; }

        /// <summary>
        /// Like NumAcquisitions, this count sits beside its array without being derived from it.
        /// </summary>
        public int NumPowerAccumulations { get; set; }

        public SacqListSeqPowerAccConfig[] PowerAccumulations { get; set; }

        /// <summary>The capture memory the step is captured into.</summary>
        public object CaptureSegment { get; set; }

        public SignalInput SignalInput { get; set; }
    }

    /// <summary>One power accumulation of a list sequence step: PwrAccSamples samples from PwrAccOffset on.</summary>
    public class SacqListSeqPowerAccConfig
    {
        public double IFBW { get; set; }

        public double SampleRate { get; set; }

        public double SampleTime { get; set; }

        public double PwrAccDelay { get; set; }

        /// <summary>
        /// PwrAccOffset and PwrAccSamples are integer sample counts into the step's capture; for
        /// example an offset of 100 with 500 samples covers samples 100 through 599.
        /// </summary>
        public int PwrAccOffset { get; set; }

        public int PwrAccSamples { get; set; }

        public double PwrAccTime { get; set; }

        public double ChannelFilterAlpha { get; set; }

        public double ChannelFilterBandwidth { get; set; }

        public double ChannelFilterDelay { get; set; }

        public ChannelFilterShapeEnum ChannelFilterShape { get; set; }

        public int ChannelFilterTapCount { get; set; }

        public double[] ChannelFilterTaps { get; set; }
    }

    /// <summary>Result of a list sequence; Signal holds the power accumulations of all steps in order, in dBm.</summary>
    public class SacqListSeqResult : SacqBaseResult
    {
        public TimeRecordSignal Signal { get; set; }

        public SacqListSeqAcqResult[] Acquisitions { get; set; }
    }

    public class SacqListSeqAcqResult
    {
        public double ActualIFBW { get; set; }

        public double ActualSamplePeriod { get; set; }

        public int AcquiredPoints { get; set; }

        public double ActualGainCompensation { get; set; }

        public SacqListSeqPwrAccResult[] PwrAccResults { get; set; }

        public object CaptureSettings { get; set; }

        public double TriggerDelayRemainderInSecs { get; set; }

        /// <summary>Samples between the trigger and the start of the capture.</summary>
        public double TriggerOffset { get; set; }

        public bool ADCOverRange { get; set; }
    }

    public class SacqListSeqPwrAccResult
    {
        public double ActualIFBW { get; set; }

        public double ActualSamplePeriod { get; set; }

        public bool ADCOverRange { get; set; }
    }

    /// <summary>A read of Length samples of a capture's channel from Offset on, into Buffer.</summary>
    public class CapturePlaybackSettings
    {
        public CapturePlaybackSettings(int channel, long offset, long length, CapturePlaybackDataSourceEnum dataSource,
            double gainCompensation, object buffer, object captureSettings, AbortHandler abortHandler, DataType dataType)
        {
            Offset = offset;
            Length = length;
            GainCompensation = gainCompensation;
            Buffer = buffer;
            CaptureSettings = captureSettings;
        }

        /// <summary>
        /// The setters are private and only the constructor assigns them, so a settings object
        /// cannot change after it is built.
        /// </summary>
        public long Offset { get; private set; }

        public long Length { get; private set; }

        public double GainCompensation { get; private set; }

        public object Buffer { get; private set; }

        public object CaptureSettings { get; private set; }
    }

    public class CapturePlaybackResults
    {
        /// <summary>
        /// SamplesRead is a long like the requested Length, so the two can be compared directly.
        /// </summary>
        public long SamplesRead { get; set; }

        public bool OverRange { get; set; }
    }
}
