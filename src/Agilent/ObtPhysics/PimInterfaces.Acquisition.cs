using Agilent.Physics;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.SAPhysics.ListSequence;
using HADS;
using HADS.SigAcq;

namespace Agilent.ObtPhysics
{
    /// <summary>The receiver's I/Q, ADC and list sequence acquisitions and its capture memory.</summary>
    public partial interface IPimReceiver
    {
        /// <summary>True when the receiver only simulates its acquisitions, without measuring.</summary>
        bool IsSimulation { get; }

        /// <summary>Index of the receiver among the chassis' modules, from 0.</summary>
        int GetZeroIndexModuleNumber();

        /// <summary>Resolves the settings an I/Q (or ADC) acquisition would run with.</summary>
        void PreviewIQ(FixedTunedAcquisitionParameters parameters, ref SacqResolvedSettings settings);

        /// <summary>
        /// Sets up an I/Q acquisition. SetupIQAcquisition then prepares the one set up last and
        /// gives its id.
        /// </summary>
        SacqReturnCODE SetupIQPairs(FixedTunedAcquisitionParameters parameters, SacqResolvedSettings settings, AbortHandler abortHandler);

        /// <summary>Prepares the acquisition set up last and returns its id.</summary>
        void SetupIQAcquisition(ref int acquisitionID, AbortHandler abortHandler);

        /// <summary>
        /// Arms the acquisition with that id, before VerifyTrigger waits for it to be triggered and
        /// captured.
        /// </summary>
        SacqReturnCODE ArmIQAcquisition(int acquisitionID, AbortHandler abortHandler);

        /// <summary>Waits until the armed acquisition is triggered and captured.</summary>
        SacqReturnCODE VerifyTrigger(int acquisitionID, AbortHandler abortHandler);

        /// <summary>Returns the resolved settings and, unless setupOnly, the acquired I/Q.</summary>
        SacqReturnCODE RetrieveIQResults(int acquisitionID, SacqIQResult result, bool setupOnly, AbortHandler abortHandler);

        /// <summary>
        /// Like RetrieveIQResults, with the result holding ADC samples.
        /// </summary>
        SacqReturnCODE RetrieveADCResults(int acquisitionID, SacqADCResult result, bool setupOnly, AbortHandler abortHandler);

        void AbortIQPairRequest();

        /// <summary>I/Q amplitude of the receiver's full scale.</summary>
        double ScaleFactor { get; }

        FireTriggerDelegate FireTriggerMethod { get; set; }

        FireWaitForTriggerDelegate FireWaitForTriggerMethod { get; set; }

        FireWaitingToArmTriggerDelegate FireWaitingToArmTriggerMethod { get; set; }

        InsertErrorDelegate InsertError { get; set; }

        /// <summary>Sets the hardware up for the steps of a list sequence.</summary>
        void SetupListSequenceHardware(ListSequenceParameters parameters, SacqListSeqConfig config, SacqListSeqResult result, AbortHandler abortHandler);

        /// <summary>
        /// Sets up a signal acquisition from config and returns its id. SetupSignalAcquisition and
        /// StartSignalAcquisition then take that id, in that order.
        /// </summary>
        SacqReturnCODE InitiateSignalAcquisition(ref int acquisitionID, SacqBaseConfig config, SacqBaseResult result, AbortHandler abortHandler);

        SacqReturnCODE SetupSignalAcquisition(int acquisitionID, AbortHandler abortHandler);

        /// <summary>
        /// After this, RetrieveSignalAcquisitionResults waits for the steps of the sequence.
        /// </summary>
        SacqReturnCODE StartSignalAcquisition(int acquisitionID, AbortHandler abortHandler);

        /// <summary>Waits for the steps of the started sequence, calling its AcquisitionCompleteMethod after each.</summary>
        SacqReturnCODE RetrieveSignalAcquisitionResults(int acquisitionID, AbortHandler abortHandler);

        /// <summary>Trigger latencies of a capture, in samples.</summary>
        void GetTriggerAdjustments(int channel, object captureSegment, object captureSettings, out double arbIfTrigOffsetSecs, out double opSiteTrigOffsetSecs);

        /// <summary>Largest delay of the measurement data behind the capture, in samples.</summary>
        int MaxMeasDataDelay { get; }

        /// <summary>Size of the capture memory in I/Q pairs.</summary>
        ulong MaxCaptureSamples();

        /// <summary>Capture memory for points I/Q pairs, or null when there is not enough left.</summary>
        object AllocateCaptureMemorySegment(int points);

        /// <summary>Waits until a deep capture is in capture memory; false when aborted.</summary>
        bool WaitForCaptureComplete(AbortHandler abortHandler);

        /// <summary>Settings of the last deep capture, through which it is read.</summary>
        object CaptureSettings { get; }

        /// <summary>True when deep captures stream to disk.</summary>
        bool DeepCapEnable { get; }

        /// <summary>Reads I/Q pairs of a capture, scaled by the gain compensation, into the settings' buffer.</summary>
        void ReadCaptureData(CapturePlaybackSettings settings, CapturePlaybackResults results, object captureSegment);
    }

    public partial interface IPimReference
    {
        /// <summary>Selects the frequency reference, and the frequency of an external one.</summary>
        void Setup(FrequencyReferenceType source, double externalReferenceFrequency);
    }

    /// <summary>A module that shares ports and resources with another.</summary>
    public partial interface IPimSharingResources
    {
        /// <summary>
        /// Frees the ports and resources this module shares with the other one.
        /// </summary>
        void ReleaseResources();
    }
}
