/*
 * Runs a list-sequence measurement: a series of acquisitions, each with its own tuning, trigger,
 * front-end and power-accumulation settings, captured by the receiver in one hardware sequence.
 * Execute chains Setup, Arm and CompleteAcquisition. Setup validates and rewrites the input
 * parameters, checks resource locks, builds a reused SacqListSeqConfig and a pre-filled
 * SacqListSeqResult, allocates capture segments and starts the receiver, returning a nonzero ID or
 * 0 on abort or failure. While the sequence runs, the receiver calls back through delegates that
 * fan out to client handlers held in per-event hashtables. CompleteAcquisition then copies
 * hardware results and the flat power-accumulation buffer into CompleteEventArgs.
 */
namespace Agilent.SAPhysics.ListSequence
{
	using System;
	using System.Diagnostics;
	using System.Collections;
	using System.Threading;
	using System.Runtime.InteropServices;
    using System.Runtime.Remoting;
	using System.Runtime.Remoting.Messaging;
	using Agilent.Physics;
    using Agilent.Physics.Logging;
	using Agilent.SAPhysics.ResourceLock;
	using Agilent.SAPhysics.PowerRanging;
	using Agilent.SAPhysics.DSPSignal;
	using Agilent.SAPhysics.CapturePlayback;
	using Agilent.SAPhysics.DataMarshalling;
    using Agilent.ObtPhysics;

	/// <summary>
	/// Keeps one measurement's state in instance fields: m_Inputs from the last Setup, the receiver
	/// config and result objects, and the outputs sent to clients. Several members lock on this
	/// instance with Monitor. Monitor is reentrant on one thread, so a locked method such as
	/// FireComplete() can call another locked method without deadlocking.
	/// </summary>
	public class ListSequenceAlgorithm : PhysicsBaseMeasurementAlgorithm, IListSequenceEventsAlgorithm3
	{
	    /// <summary>
	    /// Source of acquisition IDs in Setup. Next(573, 573000) returns a value from 573 to
	    /// 572999, so a drawn ID is never 0, the value Setup returns to signal abort or failure.
	    /// </summary>
	    private Random m_randomNumber = new Random();
#region Variables
		/// <summary>
		/// Parameters passed to the latest Setup. CheckAndAdjustInputs changes this object in
		/// place, and every Fire method compares handler Guids against its Guid, so it must be set
		/// before any event is raised.
		/// </summary>
		public ListSequenceParameters m_Inputs = null;
		/// <summary>
		/// Result handed to clients. Setup creates it if null and stamps error info on it.
		/// CompleteAcquisition replaces it with a new object and publishes it through m_returnData,
		/// and FireComplete() sends it to the complete listeners.
		/// </summary>
		protected CompleteEventArgs m_listSeqOutputs;

		/// <summary>
		/// Flat buffer that receives every power-accumulation value of the run in acquisition
		/// order. Setup attaches it as the result's Signal; CompleteAcquisition and
		/// FireAcquisitionCompleteEvent index it with running offsets built from each acquisition's
		/// accumulation count.
		/// </summary>
		protected TimeRecordSignal m_pwrAccBuffer = null;
		protected int m_pwrAccBufferSize;

        /// <summary>
        /// Delegates bound to this object's Fire methods, created once in the constructor and
        /// attached to the receiver so hardware progress reaches the registered client handlers.
        /// </summary>
        protected HADS.SigAcq.FireWaitForTriggerDelegate m_FireWaitForTriggerDelegate;
        protected HADS.SigAcq.FireTriggerDelegate m_FireTriggerDelegate;
        protected HADS.SigAcq.FireWaitingToArmTriggerDelegate m_FireWaitingToArmTriggerDelegate;
        /// <summary>
        /// Config and result objects reused by every measurement. ConfigureSigAcqParameters
        /// replaces the acquisition array on each call, while SetResultFromConfig keeps the result
        /// arrays when they are large enough and overwrites their values.
        /// </summary>
        private HADS.SigAcq.SacqListSeqConfig m_sacqListSeqConfig;
        private HADS.SigAcq.SacqListSeqResult m_sacqListSeqResult;
        /// <summary>
        /// Base-typed reference to the same list-sequence result, passed to
        /// InitiateSignalAcquisition.
        /// </summary>
        private HADS.SigAcq.SacqBaseResult m_sacqResult;
        /// <summary>
        /// Internal CapturePlayback algorithm and request used by FireDataAvailableEvent to fill
        /// client buffers from capture memory while acquisitions complete.
        /// </summary>
        private CapturePlaybackAlgorithm m_CapturePlaybackAlgorithm;
        private CapturePlaybackRequest m_CapturePlaybackRequest;
        /// <summary>
        /// Set to 45 in the constructor. ConfigureSigAcqParameters adds it to AdjustedPoints of
        /// hardware-triggered acquisitions, and after the run it caps the Operational offset
        /// written into their captures.
        /// </summary>
        private int m_MaxTriggerAdjustment;

		// Local hash tables - use to retain references to the event handlers passed in
		// by the PSA App Shell. Necessary because the event handlers fired by the
		// algorithms must correspond to a method in the same object so the stack can be unwound.
		private Hashtable m_WaitingToArmTriggerEventsHashtable = null;
		/// <summary>
		/// Each table maps a handler delegate to the Guid it was registered with. Tables are
		/// created lazily on the first Add, and a null table makes the matching Fire method return
		/// at once.
		/// </summary>
		private Hashtable m_WaitForTriggerEventsHashtable = null;
        private Hashtable m_TriggeredEventsHashtable = null;
        private Hashtable m_CompleteEventsHashtable = null;
		private Hashtable m_SequencePreparedEventsHashtable = null;
		private Hashtable m_AcquisitionCompleteEventsHashtable = null;
#endregion
		// Constructors
		public ListSequenceAlgorithm(PhysicsServer server, HADS.CaptureManager captureManager) : base(server)
		{	
			// The receiver comes from the base class; giving it to the capture manager ties
			// capture lookups and segment allocation to the same hardware.
			m_CaptureManager = captureManager;
            m_CaptureManager.Receiver = m_Receiver;
            m_sacqListSeqConfig = new HADS.SigAcq.SacqListSeqConfig();
            m_sacqListSeqResult = new HADS.SigAcq.SacqListSeqResult();
			m_pwrAccBuffer = new TimeRecordSignal();
            m_StatusReporter = Agilent.ObtPhysics.StatusReporter.Instance;

            // Built once so the receiver always calls back into this instance's Fire methods;
            // configureHW and ConfigureSimulation attach them to the receiver before each run.
            m_FireWaitForTriggerDelegate = new HADS.SigAcq.FireWaitForTriggerDelegate(FireWaitForTrigger);
            m_FireTriggerDelegate = new HADS.SigAcq.FireTriggerDelegate(FireTriggered);
            m_FireWaitingToArmTriggerDelegate = new HADS.SigAcq.FireWaitingToArmTriggerDelegate(FireWaitingToArmTrigger);

			// Local wait-for-trigger handler. Setup registers it under the current Guid so trigger
			// state reaches the status reporter; CompleteAcquisition, or the catch in a failing
			// Setup, removes it.
			m_waitForTriggerHandler = new WaitForTriggerEventHandler(ListSequenceWaitForTrigger);

            m_ResourceManager = HADS.ResourceManager.Instance;

            if (m_CapturePlaybackAlgorithm == null)
            {
                // Gets the CapturePlayback algorithm through the server for internal use. The cast
                // is direct, so an algorithm of another type throws here and the constructor
                // fails.
                m_CapturePlaybackAlgorithm = (CapturePlaybackAlgorithm)server.InitializeAlgorithmForInternalUse("CapturePlayback");
			}
            // A single CapturePlayback request is built here; FireDataAvailableEvent refills its
            // fields before each internal execution.
            PhysicsRequestFactory factory = new PhysicsRequestFactory(server);
            m_CapturePlaybackRequest = (CapturePlaybackRequest)factory.ConstructRequest("CapturePlayback");

            m_MaxTriggerAdjustment = 45;
			AlwaysSyncWithHW = true;
		}

		// PhysicsAlgorithm implementation
		public override void Execute(IPhysicsParameters parameters)
		{
            // Hooks the receiver's error reporting to this algorithm before any hardware call, so
            // receiver errors land in this measurement's error info.
            m_Receiver.InsertError = new HADS.SigAcq.InsertErrorDelegate(insertError);

			// Setup returns 0 when it was aborted or failed; any other value identifies the
			// acquisition for Arm and CompleteAcquisition, so no cleanup runs here on failure.
			int acqID = Setup(parameters);

            if (acqID == 0)
                return;

			// The order Setup, Arm, CompleteAcquisition is required: Arm starts what Setup
			// prepared, and CompleteAcquisition retrieves its results and builds the outputs.
			Arm(acqID);

			CompleteAcquisition(parameters, acqID);
		}

		public override int Setup(IPhysicsParameters parameters)
		{
            // The ID is drawn before the abort check; the receiver may replace it, since
            // InitiateSignalAcquisition takes it by reference.
            int acqID = m_randomNumber.Next(573, 573000);

			// An abort requested before setup returns 0 without touching the hardware, the
			// resource checks or the event tables.
			if (m_currentAbortHandler.abortRequested())
			{
                return 0;
			}

			// The parameters are kept for the whole measurement; later steps and the event filters
			// read m_Inputs rather than the argument.
			m_Inputs = parameters as ListSequenceParameters;

			try
			{
				// Validation and lock checks throw on bad input; every exception in this block
				// reaches the catch below, which clears acqID so the caller receives 0.
				CheckAndAdjustInputs(m_Inputs);

				// Throws unless the required resources are free or held by this resource handle
				// and at least one is actually held by it.
				CheckResourceLocking(m_Inputs);

                // Connect the result to the data buffer.
                m_sacqListSeqResult.Signal = m_pwrAccBuffer;

				// Registered before the receiver is configured so wait-for-trigger states raised
				// during setup are already forwarded to the status reporter.
				AddWaitForTriggerEventHandler(m_waitForTriggerHandler, m_Inputs.Guid);				

                // Simulation builds the config and result without frequency-reference setup,
                // capture memory or the receiver's hardware setup call.
                if (IsSimulation)
                {
                    // Special microcode for simulation
                    ConfigureSimulation();
                }
                else
                {
                    configureHW();
                }

                // The receiver works on the base config and result types; m_sacqResult keeps the
                // base reference for the initiate call below.
                HADS.SigAcq.SacqBaseConfig config = m_sacqListSeqConfig;
                m_sacqResult = m_sacqListSeqResult;

                // A second abort check after the configuration; it records error 22 through
                // insertError so the abort shows in the error info, then returns 0.
                if (m_currentAbortHandler.abortRequested())
                {
                    insertError(22, "HW", "List Sequence", "Aborted");

                    return 0;
                }

                // Initiate and then Setup must run in this order on the receiver; any return code
                // other than OK records an error and ends Setup with 0.
                var code = m_Receiver.InitiateSignalAcquisition(ref acqID, config, m_sacqResult, m_currentAbortHandler);

                if (!CheckSacqReturnCode(code))
                    return 0;

                code = m_Receiver.SetupSignalAcquisition(acqID, m_currentAbortHandler);

                if (!CheckSacqReturnCode(code))
                    return 0;
            }
            catch (Exception err)
			{
				// Any exception becomes an error entry and an ID of 0, and the wait-for-trigger
				// handler added above is removed again.
				acqID = 0;
                RemoveWaitForTriggerEventHandler(m_waitForTriggerHandler, m_Inputs.Guid);
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.UnbufferedErrorReportType, null, err);
            }
			finally
			{
		        // Runs on every path, including the early returns, so the outputs always carry the
		        // error info of this Setup even when Execute stops after a 0 ID.
		        if (m_listSeqOutputs == null)
		        {
		            m_listSeqOutputs = new CompleteEventArgs();
		        }
		        m_listSeqOutputs.setInformation(RetrieveErrorInfo());
            }

            return acqID;
		}

		public override void Arm(int acqID)
		{
		    // Starts the acquisition with the ID returned by Setup; the current abort handler lets
		    // the receiver stop early.
		    m_Receiver.StartSignalAcquisition(acqID, m_currentAbortHandler);
		}

		public override bool CompleteAcquisition(IPhysicsParameters parameters, int acqID)
		{
		    // Starts as a failure code so that, if retrieval throws, the finally block builds
		    // outputs carrying only error info.
		    var code = HADS.SacqReturnCODE.ERR_SACQ_FAIL;
			// Guards against a count larger than the acquisition array: NumAcquisitions 5 with 4
			// configured acquisitions processes 4.
			int numAcqs = Math.Min(m_sacqListSeqConfig.NumAcquisitions, m_sacqListSeqConfig.Acquisitions.Length);
			try
			{
			    // A failure code is recorded as an error; processing continues into the finally
			    // block either way.
			    code = m_Receiver.RetrieveSignalAcquisitionResults(acqID, m_currentAbortHandler);
			    CheckSacqReturnCode(code);
		    }
		    catch (Exception err)
		    {
		        ErrorUtil.InsertAndTraceException(this, ReportEnumType.UnbufferedErrorReportType, null, err);
		    }
			finally
		    {
		        // Removes the handler Setup added; this runs whether retrieval succeeded, failed
		        // or threw.
		        RemoveWaitForTriggerEventHandler(m_waitForTriggerHandler, m_Inputs.Guid);

		        // Holds the instance lock while the outputs are rebuilt, so FireComplete() and the
		        // event Fire methods, which lock the same object, never send a half-built result.
		        Monitor.Enter(this);

		        // A fresh outputs object on every completion. Error info is captured before the
		        // copy and again only if a trigger-adjustment query fails.
		        m_listSeqOutputs = new CompleteEventArgs();
		        m_listSeqOutputs.setInformation(RetrieveErrorInfo());

		        if (code == HADS.SacqReturnCODE.ERR_SACQ_OK)
		        {
		            // Allocates the result slots; SetListSeqResult fills each slot with a new
		            // AcquisitionResults carrying timing, IFBW and zeroed power arrays.
		            m_listSeqOutputs.SetAcquisitions(new AcquisitionResults[numAcqs]);

		            // Running offset into the flat power-accumulation buffer: with 2 values for
		            // acquisition 0 and 3 for acquisition 1, acquisition 0 reads entries 0–1 and
		            // acquisition 1 reads entries 2–4.
		            int captureIndex = 0;
		            SetListSeqResult(m_listSeqOutputs, m_sacqListSeqConfig, m_sacqListSeqResult);

		            for (int i = 0; i < numAcqs; i++)
		            {
		                for (int j = 0; j < m_listSeqOutputs.Acquisitions[i].PowerAccumulations.Length; j++)
		                {
		                    m_listSeqOutputs.Acquisitions[i].PowerAccumulations[j] = m_pwrAccBuffer.DefaultData[j + captureIndex];
		                }

		                captureIndex += m_listSeqOutputs.Acquisitions[i].PowerAccumulations.Length;

		                // Gain compensation, capture settings and trigger adjustments are applied
		                // only when the capture manager knows this capture ID; otherwise the
		                // trigger interpolator time is left unset.
		                Capture capture = m_CaptureManager.FindCapture(m_listSeqOutputs.Acquisitions[i].CaptureId);
		                var acquisitionConfig = m_sacqListSeqConfig.Acquisitions[i];

		                if (capture != null)
		                {
		                    // Both gain-compensation entries of the capture receive the same
		                    // hardware value.
		                    capture.GainCompensation[0] = m_sacqListSeqResult.Acquisitions[i].ActualGainCompensation;
		                    capture.GainCompensation[1] = m_sacqListSeqResult.Acquisitions[i].ActualGainCompensation;

		                    m_CaptureManager.AddCaptureSettings(m_listSeqOutputs.Acquisitions[i].CaptureId, m_sacqListSeqResult.Acquisitions[i].CaptureSettings);

		                    double adjustment = 0.0;
		                    double arbIfTrigOffsetSecs;
		                    double opSiteTrigOffsetSecs;

		                    try
		                    {
		                        // Asks the receiver for trigger offsets for this acquisition's
		                        // capture segment and settings. If it throws, the error is
		                        // recorded and the loop stops, so later acquisitions keep zero
		                        // power values, while ADC over-range is still copied below.
		                        m_Receiver.GetTriggerAdjustments(1, acquisitionConfig.CaptureSegment, m_sacqListSeqResult.Acquisitions[i].CaptureSettings, out arbIfTrigOffsetSecs, out opSiteTrigOffsetSecs);
		                    }
		                    catch (Exception err)
		                    {
		                        ErrorUtil.InsertAndTraceException(this, ReportEnumType.UnbufferedErrorReportType, "ListSequenceAlgorithm.CompleteAcquisition GetTriggerAdjustments", err);
		                        m_listSeqOutputs.setInformation(RetrieveErrorInfo());
		                        break;
		                    }

		                    // Hardware trigger inputs store the offset as a negated integer in the
		                    // capture's Operational slot, capped at m_MaxTriggerAdjustment: an
		                    // offset of -60 gives 60, capped to 45. The interpolator time then
		                    // holds only the delay remainder.
		                    if (acquisitionConfig.TriggerConfig.TriggerType == TriggerSource.HWTriggerIn || acquisitionConfig.TriggerConfig.TriggerType == TriggerSource.OpSiteHWTriggerIn)
		                    {
		                        capture.Offset[(int)CapFlags.Operational] = -(int)opSiteTrigOffsetSecs;
		                        capture.Offset[(int)CapFlags.Operational] = Math.Min(capture.Offset[(int)CapFlags.Operational], m_MaxTriggerAdjustment);
		                    }
		                    else if (acquisitionConfig.TriggerConfig.TriggerType != TriggerSource.FreeRun)
		                    {
		                        // Other non-free-run triggers turn the offset into time with the
		                        // actual sample period: 3 at 80 ns gives -240 ns. Free run adds
		                        // nothing here.
		                        adjustment = -opSiteTrigOffsetSecs * m_sacqListSeqResult.Acquisitions[i].ActualSamplePeriod;
		                    }

		                    // Every trigger type adds the fractional delay remainder reported by
		                    // the hardware.
		                    adjustment += m_sacqListSeqResult.Acquisitions[i].TriggerDelayRemainderInSecs;

		                    m_listSeqOutputs.Acquisitions[i].SetTriggerInterpolatorTime(adjustment);
		                }
		            }

		            // Sequence-wide ADC over-range is copied only after a successful retrieval.
		            m_listSeqOutputs.SetADCOverRange(m_sacqListSeqResult.ADCOverRange);
		        }

		        // m_returnData is assigned after the lock is released; it refers to the same
		        // outputs object that FireComplete() sends.
		        Monitor.Exit(this);

		        m_returnData = m_listSeqOutputs;
            }

            // Always returns true; failures are reported only through the error info in the
            // outputs.
            return true;
		}

		/// <summary>
		/// Asks the server to abort these parameters, ignores any exception from that request, and
		/// then fires the abort event whenever parameters are given.
		/// </summary>
		public override void Abort(IPhysicsParameters parameters)
		{
			try
			{
				m_server.AbortParameter(parameters);
			}
			catch
			{
			}
			finally
			{
				if (parameters != null)
				{
					this.FireAbort(parameters);
				}
			}
		}

        public override void FireComplete()
		{
			// Locks so listeners receive the outputs only when CompleteAcquisition is not
			// rebuilding them; the inner FireComplete locks again, which Monitor allows on the
			// same thread.
			Monitor.Enter(this);
			FireComplete(this, m_listSeqOutputs);
			Monitor.Exit(this);
		}
        
        /// <summary>
        /// Predicts the results of a sequence without touching the hardware: validates and adjusts
        /// the inputs, computes actual IFBW, sample intervals, negative trigger-delay limits and
        /// power-accumulation times per acquisition, and checks the sequence fits capture memory.
        /// Errors are caught and returned in the outputs' error info instead of being thrown.
        /// </summary>
        protected override EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
        {
            var inputs = parameters as ListSequenceParameters;
            var outputs = new CompleteEventArgs();

            try
            {
                // Adjusts the caller's parameters in place, so the preview reflects the same
                // corrections Setup would apply.
                CheckAndAdjustInputs(inputs);

                // Set the default outputs.
                int numAcqs = inputs.NumAcquisitions;

                // Results are sized by NumAcquisitions, which CheckAndAdjustInputs has checked
                // against the info array length.
                outputs.SetAcquisitions(new AcquisitionResults[numAcqs]);

                ulong totalRequiredMemory = 0;

                for (int i = 0; i < numAcqs; i++)
                {
                    ListSequenceAcquisitionInfo acquisitionInfo = inputs.ListSequenceAcquisitionInfo[i];
                    AcquisitionResults acquisitionResults = new AcquisitionResults();
                    outputs.Acquisitions[i] = acquisitionResults;
                    acquisitionResults.SetActualIFBW(this.GetIFBW(acquisitionInfo.IFBW, acquisitionInfo.SampleTime));
                    acquisitionResults.SetSampleInterval(this.GetSampleTime(acquisitionInfo.IFBW, acquisitionInfo.SampleTime));

                    // Points include both ends of the record: 1 ms at a 12.5 MHz sample rate gives
                    // 12500 + 1 = 12501 points.
                    int maxPoints = (int)Math.Round(GetSampleRate(acquisitionInfo.IFBW, acquisitionInfo.SampleTime) * acquisitionInfo.AcquisitionTime) + 1;

                    // The most negative trigger delay spans the full capture depth in time,
                    // reported as a negative value.
                    double minNegTriggerDelay = -(m_Receiver.MaxCaptureSamples() * acquisitionResults.SampleInterval);
                    acquisitionResults.SetMinNegTriggerDelay(minNegTriggerDelay);

                    // Each acquisition is charged the next power of two at or above its points:
                    // 12501 points has log2 about 13.6, rounds up to 14, and costs 16384 samples.
                    totalRequiredMemory += (ulong)Math.Pow(2, Math.Ceiling(Math.Log((double)maxPoints, 2)));

                    int numPowerAcc = acquisitionInfo.NumPowerAccumulations;

                    if (numPowerAcc > 0)
                    {
                        double[] actualPowerIfbw = new double[numPowerAcc];
                        double[] sampleInterval = new double[numPowerAcc];
                        double[] pacTimeActual = new double[numPowerAcc];

                        // All accumulations use the first entry's IFBW and sample time, which
                        // CheckAndAdjustInputs requires to match across the acquisition.
                        var powerAccumulationInfo = acquisitionInfo.PowerAccumulationInfo[0];
                        double actualIfbw = GetIFBW(powerAccumulationInfo.IFBW, powerAccumulationInfo.SampleTime);
                        double actualInterval = GetSampleTime(powerAccumulationInfo.IFBW, powerAccumulationInfo.SampleTime);
                        double sampleRate = GetSampleRate(powerAccumulationInfo.IFBW, powerAccumulationInfo.SampleTime);

                        for (int j = 0; j < numPowerAcc; ++j)
                        {
                            powerAccumulationInfo = acquisitionInfo.PowerAccumulationInfo[j];
                            actualPowerIfbw[j] = actualIfbw;
                            sampleInterval[j] = actualInterval;
                            // Accumulation length is truncated to whole samples: 10.5 µs at 1 MHz
                            // becomes 10 samples, so the reported actual time is 10 µs.
                            double pacTime = (int)(sampleRate * powerAccumulationInfo.PowerAccTime); 
                            pacTimeActual[j] = pacTime * actualInterval;
                        }

                        acquisitionResults.SetActualPwrAccIFBW(actualPowerIfbw);
                        acquisitionResults.SetActualPwrAccSampleInterval(sampleInterval);
                        acquisitionResults.SetActualPwrAccTime(pacTimeActual);

                        // The negative-delay limit for power accumulation is MaxMeasDataDelay
                        // samples at the accumulation sample interval.
                        minNegTriggerDelay = -(m_Receiver.MaxMeasDataDelay * sampleInterval[0]);
                        acquisitionResults.SetMinNegTriggerDelayForPwrAccumulation(minNegTriggerDelay);
                    }
                }

                // Available memory is twice MaxCaptureSamples less 16384; a larger rounded total
                // raises an exception that the catch turns into error info.
                ulong maxMemory = m_Receiver.MaxCaptureSamples() * 2 - 16384;

                if (totalRequiredMemory > maxMemory)
                    throw new Exception("Sequence requires more capture memory than is available.");
            }
            catch (Exception err)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.UnbufferedErrorReportType, null, err);
            }

            // Error info is attached whether or not the calculation succeeded, so callers inspect
            // it rather than catching exceptions.
            outputs.setInformation(RetrieveErrorInfo());

            return outputs;
        }

        // Main function to set up HardInfo HW.
        private void ConfigureSigAcqParameters(PhysicsParameters parameters, HADS.SigAcq.SacqBaseConfig config)
        {
            // Translates each acquisition info into a SacqListSeqAcqConfig with derived sample
            // rate, points, trigger, front-end and accumulation settings. Building acquisition i
            // may change acquisition i-1's recovery, so the acquisitions are built strictly in
            // order.
            var info = parameters as ListSequenceParameters;

            var internalConfig = config as HADS.SigAcq.SacqListSeqConfig;

            internalConfig.NumAcquisitions = info.NumAcquisitions;
            // A new acquisition array on every call, so nothing from an earlier measurement's
            // acquisitions carries over.
            internalConfig.Acquisitions = new HADS.SigAcq.SacqListSeqAcqConfig[info.NumAcquisitions];

            for (int i = 0; i < info.NumAcquisitions; i++)
            {
                var acquisitionInfo = info.ListSequenceAcquisitionInfo[i];
                var acquisition = new HADS.SigAcq.SacqListSeqAcqConfig();

                acquisition.AcquisitionId = acquisitionInfo.AcquisitionId;

                acquisition.CaptureType = acquisitionInfo.CaptureType;
                acquisition.AcquisitionTime = acquisitionInfo.AcquisitionTime;
                acquisition.AcquisitionRecovery = acquisitionInfo.AcquisitionRecovery;

                // Delay moved out of the front of this acquisition; it stays 0 unless the free-run
                // branch below applies, and is then subtracted from every accumulation delay.
                double pacInitialDelay = 0.0;

                if (acquisitionInfo.NumPowerAccumulations > 0 && acquisitionInfo.CaptureType == CaptureType.PowerAccumulation)
                {
	                var powerAccumulationInfoFirst = acquisitionInfo.PowerAccumulationInfo[0];

                    // For free-run acquisitions after the first, an initial accumulation delay
                    // moves into the previous acquisition's recovery: with a 1 ms first delay and
                    // 10 ms acquisition time, this acquisition shrinks to 9 ms and the previous
                    // recovery and recovery adjustment grow by 1 ms.
                    if (i > 0 && acquisitionInfo.TriggerSource == TriggerSource.FreeRun && powerAccumulationInfoFirst.PowerAccDelay > 0.0)
                    {
                        pacInitialDelay = powerAccumulationInfoFirst.PowerAccDelay;

                        acquisition.AcquisitionTime = acquisition.AcquisitionTime - pacInitialDelay;

                    	internalConfig.Acquisitions[i - 1].AcquisitionRecovery = internalConfig.Acquisitions[i - 1].AcquisitionRecovery + pacInitialDelay;
                        internalConfig.Acquisitions[i - 1].RecoveryAdjustment = internalConfig.Acquisitions[i - 1].RecoveryAdjustment + pacInitialDelay;
                    }

                    var powerAccumulationInfoLast = acquisitionInfo.PowerAccumulationInfo[acquisitionInfo.NumPowerAccumulations - 1];

                    // Time left after the last accumulation, measured from the requested
                    // acquisition time: 10 ms with a last accumulation at 2 ms lasting 3 ms leaves
                    // 5 ms, cut from the acquisition time and added to recovery and its
                    // adjustment.
                    double extraMargin = acquisitionInfo.AcquisitionTime - (powerAccumulationInfoLast.PowerAccDelay + powerAccumulationInfoLast.PowerAccTime);

                    if (extraMargin > 0)
                    {
                        acquisition.AcquisitionTime = acquisition.AcquisitionTime - extraMargin;
                        acquisition.AcquisitionRecovery = acquisition.AcquisitionRecovery + extraMargin;
                        acquisition.RecoveryAdjustment = acquisition.RecoveryAdjustment + extraMargin;
                    }
                }

                // A nonzero IFBW takes priority: the sample rate is 1.25 × IFBW, so 10 MHz gives
                // 12.5 MHz and an 80 ns sample time. Otherwise IFBW is derived as 0.8 / SampleTime
                // and points use the given sample time.
                if (acquisitionInfo.IFBW != 0)
                {
                    acquisition.IFBW = acquisitionInfo.IFBW;
                    acquisition.SampleRate = 1.25 * acquisitionInfo.IFBW;
                    acquisition.SampleTime = 4.0 / (5.0 * acquisitionInfo.IFBW);
                    acquisition.AcquisitionPoints = (int)Math.Round(acquisition.AcquisitionTime * acquisition.SampleRate) + 1;
                }
                else
                {
                    acquisition.SampleTime = acquisitionInfo.SampleTime;
                    acquisition.SampleRate = 1 / acquisitionInfo.SampleTime;
                    acquisition.IFBW = 4.0 / (5.0 * acquisitionInfo.SampleTime);
                    acquisition.AcquisitionPoints = (int)Math.Round(acquisition.AcquisitionTime / acquisitionInfo.SampleTime) + 1;
                }

	            // AdjustedPoints sizes the capture memory allocation and the stored capture's
	            // Operational segment.
	            acquisition.AdjustedPoints = acquisition.AcquisitionPoints;

                if (acquisitionInfo.TriggerSource == TriggerSource.HWTriggerIn || acquisitionInfo.TriggerSource == TriggerSource.OpSiteHWTriggerIn)
                {
	                // Adjust the acquisition points for potential trigger position change.
                    acquisition.AdjustedPoints = acquisition.AdjustedPoints + m_MaxTriggerAdjustment;
                }

                acquisition.ChannelFilterAlpha = acquisitionInfo.ChannelFilterAlpha;
                acquisition.ChannelFilterBandwidth = acquisitionInfo.ChannelFilterBandwidth;
                acquisition.ChannelFilterDelay = acquisitionInfo.ChannelFilterDelay;
                acquisition.ChannelFilterShape = acquisitionInfo.ChannelFilterShape;
                acquisition.ChannelFilterTapCount = acquisitionInfo.ChannelFilterTapCount;
                acquisition.ChannelFilterTaps = acquisitionInfo.ChannelFilterTaps;
               

                // UseSettled is always set; the slope invert flag is true only for a negative
                // slope, and the trigger timeout is passed as AutoTrigger.
                acquisition.TriggerConfig = new HADS.SigAcq.SacqTriggerConfig();
                acquisition.TriggerConfig.UseSettled = true;
                acquisition.TriggerConfig.TriggerDelaySec = acquisitionInfo.TriggerDelay;
                acquisition.TriggerConfig.GlitchMaskHigh = acquisitionInfo.TriggerGlitchMaskHigh;
                acquisition.TriggerConfig.GlitchMaskLow = acquisitionInfo.TriggerGlitchMaskLow;
                acquisition.TriggerConfig.TriggerSlopeInvert = (acquisitionInfo.TriggerSlope == TriggerSlope.NegativeSlope);
                acquisition.TriggerConfig.AutoTrigger = acquisitionInfo.TriggerTimeout;
                acquisition.TriggerConfig.TriggerType = acquisitionInfo.TriggerSource;
                acquisition.TriggerConfig.TriggerLevel = acquisitionInfo.TriggerLevel;

                acquisition.Trigger1Output = acquisitionInfo.Trigger1Output;
                acquisition.Trigger1OutputPolarity = acquisitionInfo.Trigger1OutputPolarity;
                acquisition.InternalTriggerOutput = acquisitionInfo.InternalTriggerOutput;

                acquisition.CenterFrequency = acquisitionInfo.CenterFrequency;
                acquisition.SignalPathOptimization = acquisitionInfo.SignalPathOptimization;
                acquisition.FrontEndSetup = acquisitionInfo.FrontEndSetup;

                // Front-end gain comes from the setup's ranging mode: auto copies nominal power,
                // mixer offset and peak-to-average; manual copies input power, mixer offset and a
                // fixed gain state with peak-to-average 0.
                if (acquisition.FrontEndSetup != null)
                {
                    switch (acquisition.FrontEndSetup.RangingMode)
                    {
                        case PowerRangingMode.AutoMode:

                            // Auto mode reads its values from a ModularFrontEndSetup.
                            var autoFrontEndSetup = acquisition.FrontEndSetup as ModularFrontEndSetup;

                            acquisition.FEGainModeAuto = true;
                            acquisition.Power = autoFrontEndSetup.NominalPower;
                            acquisition.MixerLevelOffset = autoFrontEndSetup.MixerLevelOffset;
                            acquisition.PeakToAverage = autoFrontEndSetup.PeakToAveragePowerRatio;

                            break;

                        case PowerRangingMode.ManualMode:

                            var manualFrontEndSetup = acquisition.FrontEndSetup as ManualFrontEndSetup;

                            acquisition.FEGainModeAuto = false;
                            acquisition.Power = manualFrontEndSetup.InputPower;
                            acquisition.MixerLevelOffset = manualFrontEndSetup.MixerLevelOffset;
                            acquisition.PeakToAverage = 0;
                            acquisition.FEGainState = manualFrontEndSetup.FrontEndGain;

                            break;

                        // An unknown mode, like a missing setup below, falls back to auto gain at
                        // power -10 with zero offsets and records a setup error without stopping
                        // the configuration.
                        default:

                            acquisition.FEGainModeAuto = true;
                            acquisition.Power = -10;
                            acquisition.MixerLevelOffset = 0;
                            acquisition.PeakToAverage = 0;

                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.MeasSetupErrorReportType, null, "No FrontEndSetup specified");

                            break;
                    }
                }
                else
                {
                    acquisition.FEGainModeAuto = true;
                    acquisition.Power = -10;
                    acquisition.MixerLevelOffset = 0;
                    acquisition.PeakToAverage = 0;                          
                    ErrorUtil.InsertAndTraceError(this, ReportEnumType.MeasSetupErrorReportType, null, "No FrontEndSetup specified");
                }

	            // The first acquisition is always marked as sharing the previous front end.
	            if (i == 0)
                {
                    acquisition.SameAsPrevFrontEnd = true;
                }
                else
                {
                    var acquisitionPrev = info.ListSequenceAcquisitionInfo[i - 1];

                    // The preamp comparison only checks that both modes are known or both unknown;
                    // two different known modes still count as the same.
                    if (acquisitionPrev.PreAmpMode != PreAmpMode.Unknown)
                    {
                        acquisition.SameAsPrevFrontEnd = (acquisitionInfo.PreAmpMode != PreAmpMode.Unknown);
                    }
                    else
                    {
                        acquisition.SameAsPrevFrontEnd = (acquisitionInfo.PreAmpMode == PreAmpMode.Unknown);
                    }

                    // Center frequency, electronic attenuation and its bypass must also be equal,
                    // compared exactly as doubles and flags.
                    acquisition.SameAsPrevFrontEnd = acquisition.SameAsPrevFrontEnd && (acquisitionPrev.CenterFrequency == acquisitionInfo.CenterFrequency) && (acquisitionPrev.ElecAttenuation == acquisitionInfo.ElecAttenuation) && (acquisitionPrev.ElecAttBypass == acquisitionInfo.ElecAttBypass);

                    // Gain settings are compared with the previous acquisition's built config only
                    // when this acquisition has a front-end setup.
                    if (acquisition.FrontEndSetup != null)
                    {
                        var internalAcquisition = internalConfig.Acquisitions[i - 1];

                        acquisition.SameAsPrevFrontEnd = acquisition.SameAsPrevFrontEnd && (internalAcquisition.FEGainModeAuto == acquisition.FEGainModeAuto) && (internalAcquisition.Power == acquisition.Power) && (internalAcquisition.MixerLevelOffset == acquisition.MixerLevelOffset) && (internalAcquisition.PeakToAverage == acquisition.PeakToAverage);
                    }
                }

                // The receiver's callbacks are assigned on each pass, so after the loop they
                // reflect the last acquisition's trigger source; configureHW and
                // ConfigureSimulation later set all three again.
                if (acquisitionInfo.TriggerSource != TriggerSource.FreeRun)
                {
                    m_Receiver.FireWaitForTriggerMethod = m_FireWaitForTriggerDelegate;
                    m_Receiver.FireWaitingToArmTriggerMethod = m_FireWaitingToArmTriggerDelegate;
                }
                else
                {
                    m_Receiver.FireWaitForTriggerMethod = null;
                    m_Receiver.FireWaitingToArmTriggerMethod = null;
                }

                m_Receiver.FireTriggerMethod = m_FireTriggerDelegate;

                // Power accumulation info.

                acquisition.NumPowerAccumulations = acquisitionInfo.NumPowerAccumulations;
                // The array length follows NumPowerAccumulations, which CheckAndAdjustInputs has
                // already clamped to the info array.
                acquisition.PowerAccumulations = new HADS.SigAcq.SacqListSeqPowerAccConfig[acquisition.NumPowerAccumulations];

                if (acquisitionInfo.NumPowerAccumulations > 0)
                {
	             	var powerAccumulationInfo = acquisitionInfo.PowerAccumulationInfo[0];
	                double ifbw;
	                double sampleRate;
	                double sampleTime;

                    // The first accumulation's rate settings are applied to every accumulation of
                    // the acquisition, using the same 1.25 × IFBW rule as the acquisition itself.
                    if (powerAccumulationInfo.IFBW != 0)
                    {
                        ifbw = powerAccumulationInfo.IFBW;
                        sampleRate = powerAccumulationInfo.IFBW * 1.25;
                        sampleTime = 4.0 / (5.0 * powerAccumulationInfo.IFBW);
                    }
                    else
                    {
                        sampleTime = powerAccumulationInfo.SampleTime;
                        sampleRate = 1 / powerAccumulationInfo.SampleTime;
                        ifbw = 4.0 / (5.0 * powerAccumulationInfo.SampleTime);
                    }

                    for (int j = 0; j < acquisition.NumPowerAccumulations; ++j)
                    {
                        var powerAccumulation = new HADS.SigAcq.SacqListSeqPowerAccConfig();

                        powerAccumulationInfo = acquisitionInfo.PowerAccumulationInfo[j];

                        powerAccumulation.IFBW = ifbw;
                        powerAccumulation.SampleRate = sampleRate;
                        powerAccumulation.SampleTime = sampleTime;
                        // A 3 ms delay with a 1 ms initial delay becomes 2 ms; the sample offset
                        // on the next line is computed from the unreduced delay.
                        powerAccumulation.PwrAccDelay = powerAccumulationInfo.PowerAccDelay - pacInitialDelay;		// For the 1st other than 0.
                        powerAccumulation.PwrAccOffset = (int)(powerAccumulationInfo.PowerAccDelay * powerAccumulation.SampleRate);
                        // Sample counts truncate toward zero: 2.5 ms at 12.5 MHz gives 31250
                        // samples, and 10.5 µs at 1 MHz gives 10.
                        powerAccumulation.PwrAccSamples = (int)(powerAccumulationInfo.PowerAccTime * powerAccumulation.SampleRate);
                        powerAccumulation.PwrAccTime = powerAccumulationInfo.PowerAccTime;

                        powerAccumulation.ChannelFilterAlpha = powerAccumulationInfo.ChannelFilterAlpha;
                        powerAccumulation.ChannelFilterBandwidth = powerAccumulationInfo.ChannelFilterBandwidth;
                        powerAccumulation.ChannelFilterDelay = powerAccumulationInfo.ChannelFilterDelay;
                        powerAccumulation.ChannelFilterShape = powerAccumulationInfo.ChannelFilterShape;
                        powerAccumulation.ChannelFilterTapCount = powerAccumulationInfo.ChannelFilterTapCount;
                        powerAccumulation.ChannelFilterTaps = powerAccumulationInfo.ChannelFilterTaps;

                        acquisition.PowerAccumulations[j] = powerAccumulation;
                    }
                }

	            // Stored after any change the free-run branch made to the previous entry.
	            internalConfig.Acquisitions[i] = acquisition;
	        }
        }

        private void SetResultFromConfig(HADS.SigAcq.SacqListSeqConfig config, HADS.SigAcq.SacqListSeqResult result)
        {
        	// Pre-fills the result with configured values so result fields hold usable numbers
        	// before the hardware reports its own.
        	result.ActualIFType = IFTypes.ZIF;	// temporary.

        	int numAcquisitions = config.NumAcquisitions;

        	// The acquisition array is kept when at least as long as needed; existing entries are
        	// reused and their values overwritten below.
        	if (result.Acquisitions == null || result.Acquisitions.Length < numAcquisitions)
        	{
        		result.Acquisitions = new HADS.SigAcq.SacqListSeqAcqResult[numAcquisitions];
        	}
        
        	for (int i = 0; i < numAcquisitions; i++)
        	{
        		var acquisitionConfig = config.Acquisitions[i];
        		var acquisitionResult = result.Acquisitions[i];

				if (acquisitionResult == null)
				{
					result.Acquisitions[i] = acquisitionResult = new HADS.SigAcq.SacqListSeqAcqResult();
				}

        		acquisitionResult.ActualIFBW = acquisitionConfig.IFBW;
        		acquisitionResult.ActualSamplePeriod = acquisitionConfig.SampleTime;
        		acquisitionResult.AcquiredPoints = acquisitionConfig.AcquisitionPoints;
        		acquisitionResult.ActualGainCompensation = 0;	// temporary.
        
        		int numPowerAccumulations = acquisitionConfig.NumPowerAccumulations;

        		// The accumulation array is reallocated whenever its length differs from the
        		// configured count, even when it is longer.
        		if (acquisitionResult.PwrAccResults == null || acquisitionResult.PwrAccResults.Length != numPowerAccumulations)
        		{
                    acquisitionResult.PwrAccResults = new HADS.SigAcq.SacqListSeqPwrAccResult[numPowerAccumulations];
        		}

				for (int j = 0; j < numPowerAccumulations; j++)
				{
					if (acquisitionResult.PwrAccResults[j] == null)
					{
						acquisitionResult.PwrAccResults[j] = new HADS.SigAcq.SacqListSeqPwrAccResult();
					}

					var powerAccConfig = acquisitionConfig.PowerAccumulations[j];
					var powerAccResult = acquisitionResult.PwrAccResults[j];

					powerAccResult.ActualIFBW = powerAccConfig.IFBW;
					powerAccResult.ActualSamplePeriod = powerAccConfig.SampleTime;
				}
			}
        }

        /// <summary>
        /// Called through the config's AcquisitionCompleteMethod with the index of a finished
        /// acquisition. Builds that acquisition's results from config, hardware result and the flat
        /// power buffer, updates its capture, and raises the acquisition-complete event.
        /// </summary>
        private void FireAcquisitionCompleteEvent(int acqIndex)
        {
			var acquisitionConfig = m_sacqListSeqConfig.Acquisitions[acqIndex];
			var acquisitionResult = m_sacqListSeqResult.Acquisitions[acqIndex];
            int numPowerAcc = acquisitionConfig.NumPowerAccumulations;
            var args = new AcquisitionCompleteEventArgs();

            args.SetIndex(acqIndex);

            var results = new AcquisitionResults();
            args.SetResult(results);

            results.SetAcquisitionPoints(acquisitionResult.AcquiredPoints);
            // Acquisition time spans the gaps between points: 12501 points at 80 ns gives 12500 ×
            // 80 ns = 1 ms.
            results.SetActualAcqTime(((acquisitionResult.AcquiredPoints - 1) * acquisitionResult.ActualSamplePeriod));
            results.SetActualIFBW(acquisitionResult.ActualIFBW);
            results.SetSampleInterval(acquisitionResult.ActualSamplePeriod);
            // Minimum acquisition recovery is reported as a constant 0.25 ms.
            results.SetMinAcqRecovery(0.25e-3);
            results.SetADCOverRange(acquisitionResult.ADCOverRange);

            double adjustment = 0.0;

            // The sample offset is converted to time only for triggers other than free run and the
            // hardware inputs; hardware inputs adjust the capture offset below instead.
            if (acquisitionConfig.TriggerConfig.TriggerType != TriggerSource.FreeRun &&
                acquisitionConfig.TriggerConfig.TriggerType != TriggerSource.HWTriggerIn &&
                acquisitionConfig.TriggerConfig.TriggerType != TriggerSource.OpSiteHWTriggerIn)
            {
                adjustment = - acquisitionResult.TriggerOffset * acquisitionResult.ActualSamplePeriod;
            }

            adjustment = adjustment + acquisitionResult.TriggerDelayRemainderInSecs;

            results.SetTriggerInterpolatorTime(adjustment);

            results.SetCaptureId(acquisitionConfig.AcquisitionId);

            var capture = m_CaptureManager.FindCapture(acquisitionConfig.AcquisitionId);

            if (capture != null)
            {
                capture.GainCompensation[0] = acquisitionResult.ActualGainCompensation;
                capture.GainCompensation[1] = acquisitionResult.ActualGainCompensation;

                m_CaptureManager.AddCaptureSettings(acquisitionConfig.AcquisitionId, acquisitionResult.CaptureSettings);

	       		if (acquisitionConfig.TriggerConfig.TriggerType == TriggerSource.HWTriggerIn ||
	       		    acquisitionConfig.TriggerConfig.TriggerType == TriggerSource.OpSiteHWTriggerIn)
	       		{
	       		    // Same capping as in CompleteAcquisition, with the offset taken from the
	       		    // result's TriggerOffset: -60 gives 60, capped at 45.
	       		    capture.Offset[(int)CapFlags.Operational] = Math.Min(-(int)acquisitionResult.TriggerOffset, m_MaxTriggerAdjustment);
	       		}
            }

            // Max/MinPwrAccRecovery
            double minNegTrigDelay = m_Receiver.MaxCaptureSamples() * acquisitionResult.ActualSamplePeriod;
            // Zero when there are no accumulations, so PwrAccResults[0] is read only when one
            // exists.
            double minNegTrigDelayForPwrAcc = numPowerAcc == 0 ? 0 : m_Receiver.MaxMeasDataDelay * m_sacqListSeqResult.Acquisitions[acqIndex].PwrAccResults[0].ActualSamplePeriod;
            results.SetMinNegTriggerDelay(-minNegTrigDelay);
            results.SetMinNegTriggerDelayForPwrAccumulation(-minNegTrigDelayForPwrAcc);
            
            results.SetPowerAccumulations(new double[numPowerAcc]);
            results.SetPwrAccADCOverRange(new bool[numPowerAcc]);
            results.SetActualPwrAccIFBW(new double[numPowerAcc]);
            results.SetActualPwrAccSampleInterval(new double[numPowerAcc]);
            results.SetActualPwrAccTime(new double[numPowerAcc]);
            results.SetMinPwrAccRecovery(new double[numPowerAcc]);

            // accCounter becomes this acquisition's start in the flat buffer: for index 2 after
            // acquisitions with 2 and 3 accumulations it is 5.
            int accCounter = 0;

            for (int i = 0; i < acqIndex; i++)
            {
                accCounter = accCounter + m_sacqListSeqConfig.Acquisitions[i].NumPowerAccumulations;
            }

            for (int i = 0; i < acquisitionConfig.NumPowerAccumulations; i++)
            {
                results.PowerAccumulations[i] = m_pwrAccBuffer.DefaultData[accCounter + i];
                // Actual accumulation time is the configured sample count times the actual sample
                // period.
                results.ActualPwrAccTime[i] = acquisitionConfig.PowerAccumulations[i].PwrAccSamples * acquisitionResult.PwrAccResults[i].ActualSamplePeriod;
                results.ActualPwrAccIFBW[i] = acquisitionResult.PwrAccResults[i].ActualIFBW;
                results.ActualPwrAccSampleInterval[i] = acquisitionResult.PwrAccResults[i].ActualSamplePeriod;
                results.PwrAccADCOverRange[i] = acquisitionResult.PwrAccResults[i].ADCOverRange;
                results.MinPwrAccRecovery[i] = 0;
            }

            // Raised per acquisition, separately from the complete event fired with the final
            // outputs.
            FireAcquisitionComplete(this, args);
        }	

        /// <summary>
        /// Validates the parameters and rewrites some of them in place, recording a setup error
        /// before throwing on malformed input. Setup, LockedPreviewSettings and ConfigureSimulation
        /// all call it, so it also runs on parameters it has already adjusted.
        /// </summary>
        private void CheckAndAdjustInputs(ListSequenceParameters parameters)
        {
            bool useExtSwitchBox = parameters.UseExternalSwitchBox;

            // With an external switch box, sequenced input is turned off; each acquisition's input
            // and trigger output are rewritten further down.
            if (useExtSwitchBox)
            {
                parameters.SequencedInput = false;
            }

            int numAcquisitions = parameters.NumAcquisitions;

            // Fewer infos than NumAcquisitions is an error; extra entries beyond the count are not
            // checked here.
            if (parameters.ListSequenceAcquisitionInfo == null || numAcquisitions > parameters.ListSequenceAcquisitionInfo.Length)
            {
                string message = "ListSequenceAquisitionInfo invalid";

                ErrorUtil.InsertAndTraceError(this, ReportEnumType.MeasSetupErrorReportType, null, message); 
                throw new Exception(message);
            }

            for (int i = 0; i < numAcquisitions; ++i)
            {
                ListSequenceAcquisitionInfo acquisition = parameters.ListSequenceAcquisitionInfo[i];

                // Clamps the count to the info array: 5 requested with 3 infos becomes 3. A null
                // array leaves the count unchanged, so a positive count then fails the check
                // below.
                acquisition.NumPowerAccumulations = Math.Min(acquisition.NumPowerAccumulations, acquisition.PowerAccumulationInfo != null ? acquisition.PowerAccumulationInfo.Length : acquisition.NumPowerAccumulations);

                if (acquisition.NumPowerAccumulations > 0)
                {
                    if (acquisition.PowerAccumulationInfo == null || acquisition.NumPowerAccumulations > acquisition.PowerAccumulationInfo.Length)
                    {
                        string message = "PowerAccumulationInfo invalid";

                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.MeasSetupErrorReportType, null, message); 
                        throw new Exception(message);
                    }
                }

                // A waveform channel filter excludes a channel filter on any accumulation of the
                // same acquisition.
                if (parameters.ListSequenceAcquisitionInfo[i].ChannelFilterShape != ChannelFilterShapeEnum.NoFilter)
                {
                    for (int j = 0; j < acquisition.NumPowerAccumulations; ++j)
                    {
                        if (parameters.ListSequenceAcquisitionInfo[i].PowerAccumulationInfo[j].ChannelFilterShape != ChannelFilterShapeEnum.NoFilter)
                        {
                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.MeasSetupErrorReportType, null, "Channel Filter settings invalid");
                            throw new Exception("Channel Filter settings invalid");
                        }
                    }
                }

                // Each accumulation is compared with the first for rate and filter settings and
                // with its predecessor for timing.
                var powerAcc0 = acquisition.NumPowerAccumulations > 0 ? acquisition.PowerAccumulationInfo[0] : null;
                var powerAccPrev = powerAcc0;

                for (int j = 1; j < acquisition.NumPowerAccumulations; ++j)
                {
                    var powerAccCurr = acquisition.PowerAccumulationInfo[j];

                    // IFBW, sample time when IFBW is 0, and filter shape must match the first
                    // accumulation; alpha and bandwidth are compared only for shapes other than
                    // NoFilter and USERFILTER.
                    if ((powerAcc0.IFBW != powerAccCurr.IFBW) || ((powerAcc0.IFBW == 0) && (powerAcc0.SampleTime != powerAccCurr.SampleTime)) || (powerAcc0.ChannelFilterShape != powerAccCurr.ChannelFilterShape) || (powerAcc0.ChannelFilterShape != ChannelFilterShapeEnum.NoFilter &&
                                                                                                                                                                                                                                    powerAcc0.ChannelFilterShape != ChannelFilterShapeEnum.USERFILTER &&
                                                                                                                                                                                                                                    (powerAcc0.ChannelFilterAlpha != powerAccCurr.ChannelFilterAlpha || powerAcc0.ChannelFilterBandwidth != powerAccCurr.ChannelFilterBandwidth)))
                    {
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.MeasSetupErrorReportType, null, "Power accumulation IFBW/SampleTime and channel filter cannot change within an acquisition step.");
                        throw new Exception("Power accumulation settings invalid");
                    }

                    double minDelayBetPowerAccums = powerAccPrev.PowerAccDelay + powerAccPrev.PowerAccTime;

                    // An accumulation may not start before the previous one ends, within 1 ns: a
                    // delay of 1 ms lasting 0.5 ms requires the next delay to be at least 1.5 ms.
                    // The message numbers acquisitions from 1 and accumulations from 0.
                    if ((powerAccCurr.PowerAccDelay - minDelayBetPowerAccums) < -1e-9)
                    {
                        throw new Exception(string.Format("At Acquisition {0}, the Power accumulation delay time ({1:e}s) at #{2} is less than the minimum delay time {3:e}s",i + 1,powerAccCurr.PowerAccDelay,j,minDelayBetPowerAccums));
                    }

                    powerAccPrev = powerAccCurr;
                }

				if (acquisition.CaptureType == CaptureType.Normal && acquisition.NumPowerAccumulations > 0)
                {
                    var powerAcc = acquisition.PowerAccumulationInfo[0];

                    // Both values come from GetIFBW, so they are effective bandwidths despite the
                    // names.
                    double waveformSampleRate = GetIFBW(acquisition.IFBW, acquisition.SampleTime);
                    double powerAccSampleRate = GetIFBW(powerAcc.IFBW, powerAcc.SampleTime);

                    // When the combined bandwidth exceeds 160 MHz and the two differ, all channel
                    // filters are dropped and both paths take the wider setting: 100 MHz with 80
                    // MHz sums to 180 MHz, so the accumulations take the waveform's IFBW and
                    // sample time.
                    if ((waveformSampleRate + powerAccSampleRate) > 160.0e6 && (waveformSampleRate != powerAccSampleRate))
                    {
                        // Decimation does not work due to sample rate change on fly. Turn other to no filter.
                        acquisition.ChannelFilterShape = ChannelFilterShapeEnum.NoFilter;
                        foreach (PowerAccumulationInfo p in acquisition.PowerAccumulationInfo) p.ChannelFilterShape = ChannelFilterShapeEnum.NoFilter;
                        
                        if (waveformSampleRate != powerAccSampleRate)
                        {
                            if (waveformSampleRate < powerAccSampleRate)
                            {
                                // Use power accumulation setup for waveform.
                                acquisition.IFBW = powerAcc.IFBW;
                                // Both fields are copied so GetIFBW and the 1.25 × IFBW rule give
                                // the same result as for the accumulations.
                                acquisition.SampleTime = powerAcc.SampleTime;
                            }
                            else
                            {
                                // Use waveform setup for power accumulation.
                                foreach (PowerAccumulationInfo p in acquisition.PowerAccumulationInfo)
                                {
                                    p.IFBW = acquisition.IFBW;
                                    p.SampleTime = acquisition.SampleTime;
                                }
                            }
                        }
                    }
                }

                // Free-run acquisitions ignore any trigger delay.
                if (acquisition.TriggerSource == TriggerSource.FreeRun)
                {
                    acquisition.TriggerDelay = 0;
                }

                // With a switch box every acquisition but the last drives trigger 1 high-true, and
                // the last leaves it idle.
                if (useExtSwitchBox)
                {
                    acquisition.SignalInput = Agilent.Physics.SignalInput.Unknown;

                    if (i < numAcquisitions - 1)
                    {
                        acquisition.Trigger1Output = TriggerOutType.Normal;
                        acquisition.Trigger1OutputPolarity = TriggerOutPolarity.NormalHighTrueLevel;
                    }
                    else
                    {
                        acquisition.Trigger1Output = TriggerOutType.Idle;
                    }
                }
            }
        }

        /// <summary>
        /// Requires both the HadsHW and ListSequence resources to be free or held by this resource
        /// handle, and at least one to be held by it: HadsHW held with ListSequence free passes,
        /// while both merely free fails with the must-be-locked message.
        /// </summary>
        private void CheckResourceLocking(ListSequenceParameters parameters)
        {
            bool lockedBySoftware = m_ResourceManager.IsResourceLockedByThisHandle(ResourcesToAcquireEnum.HadsHW, parameters.ResourceHandle);
            bool hwLockAvailable = (lockedBySoftware || m_ResourceManager.IsResourceAvailable(ResourcesToAcquireEnum.HadsHW, parameters.ResourceHandle));

            bool lockedByApp = m_ResourceManager.IsResourceLockedByThisHandle(ResourcesToAcquireEnum.ListSequence, parameters.ResourceHandle);
            bool lockAvailable = (lockedByApp || m_ResourceManager.IsResourceAvailable(ResourcesToAcquireEnum.ListSequence, parameters.ResourceHandle));

            if (!(hwLockAvailable && lockAvailable))
            {
                string message = "Deep capture resource cannot be acquired, currently in use";
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.ResourceOwnershipErrorType, null, message);

                throw new Exception(message);
            }

            if (!(lockedByApp || lockedBySoftware))
            {
                string message = "Deep capture resource must be locked before making a DeepCapture measurement";
                
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.ResourceOwnershipErrorType, null, message);
                throw new Exception(message);
            }

            // When the receiver shares resources and reports the trigger-1 user as Source, any
            // acquisition entry that drives trigger 1 is refused; the loop covers the whole info
            // array, not just NumAcquisitions.
            IPimSharingResources pimShare = m_Receiver as IPimSharingResources;

            if (pimShare != null && pimShare.GetWdifTrigger1User() == "Source")
            {
                for(int i = 0; i < parameters.ListSequenceAcquisitionInfo.Length; i++)
                {
                    if ((parameters.ListSequenceAcquisitionInfo[i].Trigger1Output != TriggerOutType.Idle))
                    {
                        throw new Exception("Sharing WDIF-Trigger1 port is used by source, not available for receiver");
                    }
                }
            }
        }

        /// <summary>
        /// Maps a receiver return code to an error entry with code 22, with separate texts for
        /// abort and other failures; only OK returns true.
        /// </summary>
        private bool CheckSacqReturnCode(HADS.SacqReturnCODE code)
        {
            if (code == HADS.SacqReturnCODE.ERR_SACQ_ABORTED)
            {
                insertError(22, "HW", "List Sequence", "Aborted");
            }
            else if (code != HADS.SacqReturnCODE.ERR_SACQ_OK)
            {
                insertError(22, "HW", "Setup or Acq error", code.ToString());
            }

            return (code == HADS.SacqReturnCODE.ERR_SACQ_OK);
        }

        /// <summary>
        /// Registers a new capture for the acquisition's allocated segment, named after the
        /// acquisition ID and owned by the current resource handle. The Minimum segment holds no
        /// points; the Operational segment holds AdjustedPoints samples at unit scale and zero
        /// offset, which the completion code later adjusts.
        /// </summary>
        private void StoreCapture(HADS.SigAcq.SacqListSeqAcqConfig acquisition)
        {
            int numSegments = 2;
            int[] segPoints = new int[numSegments];
            int[] segOffsets = new int[numSegments];
            double[] segScales = new double[numSegments];
            bool[] segFormats = new bool[numSegments];

            segFormats[ (int)CapFlags.Minimum] = false;
            segFormats[ (int)CapFlags.Operational] = true;

            segPoints[ (int)CapFlags.Minimum] = 0;
            segPoints[ (int)CapFlags.Operational] = acquisition.AdjustedPoints;

            segScales[ (int)CapFlags.Minimum] = 1;
            segScales[ (int)CapFlags.Operational] = 1;

            segOffsets[ (int)CapFlags.Minimum] = 0;
            segOffsets[ (int)CapFlags.Operational] = 0;

            var capture = new Capture(segPoints,
                                      segOffsets,
                                      segScales,
                                      segFormats,
                                      CapturePlaybackDataSourceEnum.SourceSpecial,
                                      acquisition.AcquisitionId,
                                      "ListSeq(" + acquisition.AcquisitionId.ToString() + ")",
                                      m_Inputs.ResourceHandle);

            m_CaptureManager.AddCapture(capture, acquisition.CaptureSegment); 
        }

        /// <summary>
        /// Forwards the wait-for-trigger state to the status reporter; it does nothing when there
        /// is no reporter.
        /// </summary>
        private void ListSequenceWaitForTrigger(Object sender, Object args)
		{
            if (m_StatusReporter != null)
            {
                WaitForTriggerEventArgs stateArgument = args as WaitForTriggerEventArgs;

                m_StatusReporter.SetWaitingForTrigger(stateArgument.WaitForTriggerState);
            }
        }

        private void configureHW()
		{
			// This method converts the default parameters of ListSequenceAlgorithm to the type
			// suitable to PMBR signal acquisition input structure. It also converts from the SA default
			// input units to the units used by the HW driver.
			ListSequenceParameters listSequenceinputs = m_Inputs;

			var sacqConfig = m_sacqListSeqConfig;

			// The frequency reference is set up first; a failure is reported only once per
			// instance through m_oneRefError and does not stop the configuration.
			if (m_Reference != null)
			{
				try
				{
					m_Reference.Setup(listSequenceinputs.FrequencyReferenceSource, listSequenceinputs.ExternalReferenceFrequency);	
				}
				catch(Exception ex)
				{
					if(!m_oneRefError)
					{
						string errorMessage = ex.ToString() + " : " + ex.InnerException;

						ErrorUtil.InsertAndTraceError(this, ReportEnumType.UnbufferedErrorReportType, null, errorMessage);
						m_oneRefError = true;
					}
				}
			}

			// Set the HW signal acquisition parameters.
			ConfigureSigAcqParameters(listSequenceinputs, m_sacqListSeqConfig);

            // Order matters: the result is pre-filled from the freshly built config, the signal
            // path then edits the config's acquisitions, and only then does the receiver set up
            // its hardware.
            SetResultFromConfig(m_sacqListSeqConfig, m_sacqListSeqResult);

            ConfigureSignalPathParameters(listSequenceinputs);

            m_Receiver.SetupListSequenceHardware(listSequenceinputs, m_sacqListSeqConfig, m_sacqListSeqResult, m_currentAbortHandler);

			{
				// Each acquisition needs capture memory; an existing segment for the same
				// acquisition ID is reused, otherwise AdjustedPoints samples are allocated and
				// registered through StoreCapture.
				int numAcquisitions = m_sacqListSeqConfig.NumAcquisitions;

				for (int i = 0; i < numAcquisitions; i++)
				{
					var acquisitionConfig = m_sacqListSeqConfig.Acquisitions[i];
					var acquisitionInfo = listSequenceinputs.ListSequenceAcquisitionInfo[i];

					object allocatedSegment = m_CaptureManager.FindCaptureSegment(acquisitionConfig.AcquisitionId);

                    if (allocatedSegment == null)
                    {
                        // The capture is not existing yet, so allocate capture memory segment and store it
                        allocatedSegment = m_Receiver.AllocateCaptureMemorySegment(acquisitionConfig.AdjustedPoints);

                        if (allocatedSegment == null)
                        {
                            // A failed allocation stops the configuration with a 1-based
                            // acquisition number; the Setup catch turns this into an ID of 0.
                            throw new Exception(string.Format("Capture memory allocation failed for acquisition {0}.", i + 1));
                        }

                        acquisitionConfig.CaptureSegment = allocatedSegment;
                        
                        StoreCapture(acquisitionConfig);
                    }
                    else
                    {
                        acquisitionConfig.CaptureSegment = allocatedSegment;
                    }
                }
			}

            // All three trigger callbacks are attached whatever the trigger sources, replacing the
            // per-acquisition choices made while building the config.
            m_Receiver.FireWaitForTriggerMethod = m_FireWaitForTriggerDelegate;
            m_Receiver.FireTriggerMethod = m_FireTriggerDelegate;
            m_Receiver.FireWaitingToArmTriggerMethod = m_FireWaitingToArmTriggerDelegate;

            // The data-available, sequence-prepared and acquisition-complete callbacks are set
            // only while empty; the config object is reused, so they persist across measurements.
            if (m_sacqListSeqConfig.DataAvailableMethod == null)
            {
                m_sacqListSeqConfig.DataAvailableMethod = FireDataAvailableEvent;
            }

            if (m_sacqListSeqConfig.SequencePreparedMethod == null)
            {
                m_sacqListSeqConfig.SequencePreparedMethod = FireSequencePrepared;
            }

            if (m_sacqListSeqConfig.AcquisitionCompleteMethod == null)
            {
                m_sacqListSeqConfig.AcquisitionCompleteMethod = FireAcquisitionCompleteEvent;
            }
        }

        private void ConfigureSignalPathParameters(ListSequenceParameters listSequenceinputs)
		{
            ConfigureSignalInputsOutputs(listSequenceinputs);
        }

		/// <summary>
		/// Copies switch-box use into the config and, when sequenced input is on, gives each
		/// acquisition its signal input; a change of input from the previous acquisition forces
		/// SameAsPrevFrontEnd to false.
		/// </summary>
		private void ConfigureSignalInputsOutputs(ListSequenceParameters inputs)
		{
            m_sacqListSeqConfig.UseExternalSwitchBox = inputs.UseExternalSwitchBox;

            var acquisitions = inputs.ListSequenceAcquisitionInfo;

            // Counts only acquisitions that have info entries; with none, sequenced input is
            // disabled.
            int numAcquisitions = Math.Min(inputs.NumAcquisitions, acquisitions != null ? acquisitions.Length : 0);

            if (numAcquisitions > 0 && inputs.SequencedInput)
            {
                m_sacqListSeqConfig.SequencedInputEnabled = true;
                SignalInput prevInput = acquisitions[0].SignalInput;

                for (int i = 0; i < numAcquisitions; ++i)
                {
                    m_sacqListSeqConfig.Acquisitions[i].SignalInput = acquisitions[i].SignalInput;

                    if (prevInput != m_sacqListSeqConfig.Acquisitions[i].SignalInput)
                    {
                        m_sacqListSeqConfig.Acquisitions[i].SameAsPrevFrontEnd = false;
                    }

                    prevInput = acquisitions[i].SignalInput;
                }
            }
            else
            {
                m_sacqListSeqConfig.SequencedInputEnabled = false;
            }
		}

        /// <summary>
        /// Called through the config's DataAvailableMethod with the newest available and highest
        /// completed acquisition indices. It acknowledges data to the marshalling object and
        /// returns the highest acquisition index still held by a client buffer, or -1 for none, no
        /// marshalling object, or an abort.
        /// </summary>
        private int FireDataAvailableEvent(int latestAcqAvailable, int maxAcqComplete, HADS.SigAcq.SacqListSeqResult result)
        {
            if (m_Inputs.DataMarshallingObject == null)
            {
                return -1;
            }

            var consumerCompleted = -1;

            // If there are no clients attached to external buffers acknowledge the consumer
            if (m_Inputs.DataMarshallingObject.ClientBuffers == null || m_Inputs.DataMarshallingObject.ClientBuffers.Count == 0)
            {
                var args = new DataConsumedEventArgs();

                args.SetLatestAcqAvailable(latestAcqAvailable);

                m_Inputs.DataMarshallingObject.FireDataConsumed(args);
			}
			else // Otherwise defer the acknowledgment until old buffers are done being used
			{
                // Finds the highest acquisition index whose ID matches a client buffer's capture
                // ID; buffers matching no acquisition are skipped.
                int nextAcqExpiring = -1;

                for (int i = 0; i < m_Inputs.DataMarshallingObject.ClientBuffers.Count; ++i)
                {
                    var buffer = m_Inputs.DataMarshallingObject.GetBuffer(i);
                    var captureId = buffer.CaptureID;

                    for (int j = 0; j < m_sacqListSeqConfig.Acquisitions.Length; ++j)
                    {
                        if (captureId == m_sacqListSeqConfig.Acquisitions[j].AcquisitionId)
                        {
                            nextAcqExpiring = j;

                            if (nextAcqExpiring <= consumerCompleted)
                            {
                                break;
                            }

                            consumerCompleted = nextAcqExpiring;

                            break;
                        }
                    }
                }

                // If a buffer refers to an acquisition beyond maxAcqComplete, or no buffer
                // matches, it returns at once without filling or acknowledging: buffers on
                // acquisitions 1 and 3 with maxAcqComplete 2 return 3.
                if (consumerCompleted > maxAcqComplete || consumerCompleted == -1)
                {
                    return consumerCompleted;
                }

                // Fills the client buffers from capture memory with uncorrected data through the
                // internal CapturePlayback algorithm; an exception is recorded and the
                // acknowledgement still follows unless an abort was requested.
                m_CapturePlaybackRequest.DataMarshallingObject = m_Inputs.DataMarshallingObject;
                m_CapturePlaybackRequest.DataFormat = DataFormatEnum.Uncorrected;
                m_CapturePlaybackRequest.ResourceHandle = m_Inputs.ResourceHandle;
                m_CapturePlaybackRequest.Operation = OperationEnum.FillBuffer;
                CapturePlayback.CompleteEventArgs returnData = null;

                try
                {
                    returnData = (CapturePlayback.CompleteEventArgs)m_CapturePlaybackAlgorithm.InternalExecute(m_CapturePlaybackRequest.PhysicsParameters, m_currentAbortHandler, true);
                }
                catch(Exception err)
                {
                    ErrorUtil.InsertAndTraceException(this, ReportEnumType.UnbufferedErrorReportType, null, err);
                }

                if(m_currentAbortHandler.abortRequested())
                {
                    return -1;
                }
                
                var args = new DataConsumedEventArgs();

                args.SetLatestAcqAvailable(latestAcqAvailable);
				// ADC over-range is reported only when the playback returned a result.
				args.SetAdcOverrange(returnData != null && returnData.ADCOverRange);
                m_Inputs.DataMarshallingObject.FireDataConsumed(args);
            }

            // Return the number of the last Capture that is not being actively used.
	        consumerCompleted = -1;

	        // The return value is recomputed from the client buffers as they stand after the
	        // acknowledgement, again as the highest matching acquisition index.
	        if (m_Inputs.DataMarshallingObject.ClientBuffers != null)
	        {
	            for (int i = 0; i < m_Inputs.DataMarshallingObject.ClientBuffers.Count; ++i)
	            {
	                var buffer = m_Inputs.DataMarshallingObject.GetBuffer(i);
	                var captureId = buffer.CaptureID;

	                for (int j = 0; j < m_sacqListSeqConfig.Acquisitions.Length; ++j)
	                {
	                    if (captureId == m_sacqListSeqConfig.Acquisitions[j].AcquisitionId)
	                    {
	                        consumerCompleted = Math.Max(consumerCompleted, j);
	                        break;
	                    }
	                }
	            }
	        }

	        return consumerCompleted;
        }

        /// <summary>
        /// Builds one AcquisitionResults per output slot from config and hardware result, leaving
        /// power-accumulation values zero for CompleteAcquisition to copy from the buffer; the
        /// config and result arrays must be at least as long as the outputs.
        /// </summary>
        private void SetListSeqResult(CompleteEventArgs outputs, HADS.SigAcq.SacqListSeqConfig sacqConfig, HADS.SigAcq.SacqListSeqResult sacqResult)
        {
            for (int i = 0; i < outputs.Acquisitions.Length; i++)
            {
                int numPowerAccs = sacqConfig.Acquisitions[i].NumPowerAccumulations;

                outputs.Acquisitions[i] = new AcquisitionResults();
                outputs.Acquisitions[i].SetAcquisitionPoints(sacqResult.Acquisitions[i].AcquiredPoints);
                outputs.Acquisitions[i].SetActualAcqTime(((sacqResult.Acquisitions[i].AcquiredPoints - 1) * sacqResult.Acquisitions[i].ActualSamplePeriod));
                outputs.Acquisitions[i].SetActualIFBW(sacqResult.Acquisitions[i].ActualIFBW);
                outputs.Acquisitions[i].SetSampleInterval(sacqResult.Acquisitions[i].ActualSamplePeriod);
                outputs.Acquisitions[i].SetMinAcqRecovery(0.25e-3);
                outputs.Acquisitions[i].SetCaptureId(sacqConfig.Acquisitions[i].AcquisitionId);

                // Negative trigger-delay limits are stored negated: 1,000,000 capture samples at
                // 80 ns give -80 ms.
                double minNegTrigDelay = m_Receiver.MaxCaptureSamples() * sacqResult.Acquisitions[i].ActualSamplePeriod;
                double minNegTrigDelayForPwrAcc = 0;

                if (numPowerAccs != 0)
                {
                    minNegTrigDelayForPwrAcc = m_Receiver.MaxMeasDataDelay * sacqResult.Acquisitions[i].PwrAccResults[0].ActualSamplePeriod;
                }

                outputs.Acquisitions[i].SetMinNegTriggerDelay(-minNegTrigDelay);
                outputs.Acquisitions[i].SetMinNegTriggerDelayForPwrAccumulation(-minNegTrigDelayForPwrAcc);
                outputs.Acquisitions[i].SetADCOverRange(sacqResult.Acquisitions[i].ADCOverRange);

                outputs.Acquisitions[i].SetPowerAccumulations(new double[numPowerAccs]);
                outputs.Acquisitions[i].SetPwrAccADCOverRange(new bool[numPowerAccs]);
                outputs.Acquisitions[i].SetActualPwrAccIFBW(new double[numPowerAccs]);
                outputs.Acquisitions[i].SetActualPwrAccSampleInterval(new double[numPowerAccs]);
                outputs.Acquisitions[i].SetActualPwrAccTime(new double[numPowerAccs]);
                outputs.Acquisitions[i].SetMinPwrAccRecovery(new double[numPowerAccs]);

                for (int j = 0; j < numPowerAccs; j++)
                {
                    outputs.Acquisitions[i].ActualPwrAccTime[j] = sacqConfig.Acquisitions[i].PowerAccumulations[j].PwrAccSamples * sacqResult.Acquisitions[i].PwrAccResults[j].ActualSamplePeriod;
                    outputs.Acquisitions[i].ActualPwrAccIFBW[j] = sacqResult.Acquisitions[i].PwrAccResults[j].ActualIFBW;
                    outputs.Acquisitions[i].ActualPwrAccSampleInterval[j] = sacqResult.Acquisitions[i].PwrAccResults[j].ActualSamplePeriod;
                    outputs.Acquisitions[i].PwrAccADCOverRange[j] = sacqResult.Acquisitions[i].PwrAccResults[j].ADCOverRange;
                    outputs.Acquisitions[i].MinPwrAccRecovery[j] = 0;
                }

                // Set on every pass, but always the same sequence-wide value.
                outputs.SetActualIFType(sacqResult.ActualIFType);
            }

			outputs.setInformation(RetrieveErrorInfo());
		}

        /// <summary>
        /// IFBW and sample time are linked by IFBW = 0.8 / sample time, so 80 ns gives 10 MHz; a
        /// nonzero IFBW is returned unchanged.
        /// </summary>
        private double GetIFBW(double ifbw, double sampleTime)
        {
            // SA hw is aliased limit BW
            return ifbw == 0 ? 4.0 / (5.0 * sampleTime) : ifbw;
        }

        /// <summary>
        /// Sample rate is 1.25 × IFBW, or the reciprocal of the sample time when IFBW is 0: 10 MHz
        /// gives 12.5 MHz.
        /// </summary>
        private double GetSampleRate(double ifbw, double sampleTime)
        {
            // SA hw is aliased limit BW
            return ifbw == 0 ? 1 / sampleTime : 1.25 * ifbw;
        }

        /// <summary>
        /// Returns the given sample time when IFBW is 0, else 0.8 / IFBW: 10 MHz gives 80 ns.
        /// </summary>
        private double GetSampleTime(double ifbw, double sampleTime)
        {
            // SA hw is aliased limit BW
            return ifbw == 0 ? sampleTime : 4.0 / (5.0 * ifbw);
        }
        
        /// <summary>
        /// True only when a receiver exists and reports simulation.
        /// </summary>
        private bool IsSimulation
        {
            get { return m_Receiver != null && m_Receiver.IsSimulation; }
        }

        /// <summary>
        /// Builds config and result like configureHW but skips reference setup, signal-path
        /// configuration, hardware setup and capture memory, and sets only the sequence-prepared
        /// callback on the config.
        /// </summary>
        private void ConfigureSimulation()
        {
            var sacqConfig = m_sacqListSeqConfig;
            
            CheckAndAdjustInputs(m_Inputs);

            ConfigureSigAcqParameters(m_Inputs, m_sacqListSeqConfig);

            ConfigureSigAcqParameters(m_Inputs, m_sacqListSeqConfig);

            SetResultFromConfig(m_sacqListSeqConfig, m_sacqListSeqResult);

            m_Receiver.FireWaitForTriggerMethod = m_FireWaitForTriggerDelegate;
            m_Receiver.FireTriggerMethod = m_FireTriggerDelegate;
            m_Receiver.FireWaitingToArmTriggerMethod = m_FireWaitingToArmTriggerDelegate;

            if (m_sacqListSeqConfig.SequencePreparedMethod == null)
            {
                m_sacqListSeqConfig.SequencePreparedMethod = FireSequencePrepared;
            }

		}

#region Event handling code
		/// <summary>
		/// Registers a waiting-to-arm handler under the client's Guid; a handler already present
		/// keeps its first Guid, and more than 200 entries only logs a warning.
		/// </summary>
		public void AddWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler handler, System.Guid guid)
		{
			Monitor.Enter(this);
			if (m_WaitingToArmTriggerEventsHashtable == null)
				// ContainsKey only exists for hashtables
				m_WaitingToArmTriggerEventsHashtable = new Hashtable();

			// Check to see if it is already there
			if (!m_WaitingToArmTriggerEventsHashtable.ContainsKey(handler))
			{
				m_WaitingToArmTriggerEventsHashtable.Add(handler, guid);

				if(m_WaitingToArmTriggerEventsHashtable.Count > 200)
                {
					PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.m_WaitingToArmTriggerEventsHashtable() - Number of event handlers > 200, memory problems possible");
				}
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Removes under the instance lock; removing a handler never added, or before any was
		/// added, does nothing.
		/// </summary>
		public void RemoveWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler handler, System.Guid guid)
		{
			Monitor.Enter(this);
			if (m_WaitingToArmTriggerEventsHashtable != null)
			{
				m_WaitingToArmTriggerEventsHashtable.Remove(handler);
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Target of m_FireWaitingToArmTriggerDelegate; handlers receive this algorithm as sender
		/// in place of the caller's sender.
		/// </summary>
		public void FireWaitingToArmTrigger(Object sender, EventArgs args)
		{
			if (m_WaitingToArmTriggerEventsHashtable == null)
				return;

			Monitor.Enter(this);

			// Get all the delegates that have been registered as waiting to arm trigger listeners.
			IEnumerator myEnumerator = m_WaitingToArmTriggerEventsHashtable.Keys.GetEnumerator();
            // Keys are copied into a list first so the catch below can remove a handler from the
            // table without breaking the enumeration.
            var myArray = new ArrayList();

			while (myEnumerator.MoveNext()) myArray.Add(myEnumerator.Current);

			myEnumerator = myArray.GetEnumerator();

			while (myEnumerator.MoveNext())
			{
                WaitingToArmTriggerEventHandler handler = null;

                try
                {
                    handler = (WaitingToArmTriggerEventHandler)myEnumerator.Current;

                    var guid = (System.Guid)m_WaitingToArmTriggerEventsHashtable[handler];

                    // Delivered when the filter level is All or the handler was registered with
                    // the current measurement's Guid.
                    if (EventFilterLevel == Agilent.Physics.EventFilterLevel.All ||
                        guid == m_Inputs.Guid)
                    {
                        // Handlers behind a remoting proxy are called asynchronously so the caller
                        // does not wait on the remote client; local handlers run synchronously
                        // while the lock is held.
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, WaitingToArmTriggerCallback, null);
                        }
                        else
                        {
                            handler(this, args);
                        }
                    }
                }
                catch (Exception t)
                {
                    PhysicsTrace.TraceException("ListSequenceAlgorithm.FireWaitingToArmTrigger()", t);
                    // A handler is dropped only for a socket error or when the cast failed; other
                    // handler exceptions are just traced and it stays registered.
                    if (handler == null || t is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.FireWaitingToArmTrigger() - Client disconnected, removing from hashtable");
                        m_WaitingToArmTriggerEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Completes an asynchronous call started by FireWaitingToArmTrigger; EndInvoke rethrows
        /// the remote failure, and a socket failure removes the handler under the same lock.
        /// </summary>
        public void WaitingToArmTriggerCallback(IAsyncResult result)
        {
            WaitingToArmTriggerEventHandler handler = null;

            try
            {
                AsyncResult asyncResult = (AsyncResult)result;
                handler = (WaitingToArmTriggerEventHandler)asyncResult.AsyncDelegate;
                handler.EndInvoke(asyncResult);
            }
            catch (Exception t)
            {
                PhysicsTrace.TraceException("ListSequenceAlgorithm.WaitingToArmTriggerCallback()", t);
                if (handler == null || t is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.WaitingToArmTriggerCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_WaitingToArmTriggerEventsHashtable.Remove(handler);
                }
            }
        }

		/// <summary>
		/// Setup registers its own status handler through this method under the current Guid, the
		/// same way clients register theirs.
		/// </summary>
		public void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid)
		{
			Monitor.Enter(this);
			if (m_WaitForTriggerEventsHashtable == null)
				// ContainsKey only exists for hashtables
				m_WaitForTriggerEventsHashtable = new Hashtable();

			// Check to see if it is already there
			if (!m_WaitForTriggerEventsHashtable.ContainsKey(handler))
			{
				m_WaitForTriggerEventsHashtable.Add(handler, guid);

				if(m_WaitForTriggerEventsHashtable.Count > 200)
                {
					PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.AddWaitForTriggerEventHandler() - Number of event handlers > 200, memory problems possible");
				}
			}
			Monitor.Exit(this);
		}
	
		/// <summary>
		/// Removal matches the delegate by equality; CompleteAcquisition and a failing Setup remove
		/// the local handler this way.
		/// </summary>
		public void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid)
		{
			Monitor.Enter(this);
			if (m_WaitForTriggerEventsHashtable != null) m_WaitForTriggerEventsHashtable.Remove(handler);
			Monitor.Exit(this);
		}

		/// <summary>
		/// Target of m_FireWaitForTriggerDelegate; args pass through unchanged, and the local
		/// ListSequenceWaitForTrigger handler reads them as WaitForTriggerEventArgs.
		/// </summary>
		public void FireWaitForTrigger(Object sender, Object args)
		{
			if (m_WaitForTriggerEventsHashtable == null)
				return;
	
			Monitor.Enter(this);

			// Get all the delegates that have been registered as wait for trigger listeners.
			IEnumerator myEnumerator = m_WaitForTriggerEventsHashtable.Keys.GetEnumerator();
            // Snapshot of the registered handlers, so disconnected clients can be removed while
            // iterating.
            var myArray = new ArrayList();

			while (myEnumerator.MoveNext()) myArray.Add(myEnumerator.Current);

			myEnumerator = myArray.GetEnumerator();

			while (myEnumerator.MoveNext())
			{
                WaitForTriggerEventHandler handler = null;
                
                try 
				{
                    handler = (WaitForTriggerEventHandler)myEnumerator.Current;

                    System.Guid currGuid = (System.Guid)m_WaitForTriggerEventsHashtable[handler];

                    // Only handlers of the current measurement receive the event unless the filter
                    // level is All.
                    if (EventFilterLevel == Agilent.Physics.EventFilterLevel.All ||
                        currGuid == m_Inputs.Guid)
                    {
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, WaitForTriggerCallback, null);
                        }
                        else
                        {
                            handler(this, args);
                        }
                    }
                }
                catch (Exception t)
                {
                    PhysicsTrace.TraceException("ListSequenceAlgorithm.FireWaitForTrigger()", t);
                    // Socket errors mark a disconnected client, whose handler is removed; other
                    // exceptions leave it registered.
                    if (handler == null || t is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.FireWaitForTrigger() - Client disconnected, removing from hashtable");
                        m_WaitForTriggerEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends the asynchronous wait-for-trigger call; the lock statement uses the same monitor as
        /// the Fire and Add methods.
        /// </summary>
        public void WaitForTriggerCallback(IAsyncResult result)
        {
            WaitForTriggerEventHandler handler = null;
            
            try 
			{
                AsyncResult asyncResult = (AsyncResult)result;
                handler = (WaitForTriggerEventHandler)asyncResult.AsyncDelegate;
                handler.EndInvoke(asyncResult);
            }
            catch (Exception t)
            {
                PhysicsTrace.TraceException("ListSequenceAlgorithm.WaitForTriggerCallback()", t);
                if (handler == null || t is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.WaitForTriggerCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_WaitForTriggerEventsHashtable.Remove(handler);
                }
            }
        }

		/// <summary>
		/// Triggered handlers use the plain EventHandler type; duplicates are detected by delegate
		/// equality and keep their first Guid.
		/// </summary>
		public void AddTriggeredEventHandler (System.EventHandler handler, System.Guid guid)
		{
			Monitor.Enter(this);
			if (m_TriggeredEventsHashtable == null)
				// ContainsKey only exists for hashtables
				m_TriggeredEventsHashtable = new Hashtable();

			// Check to see if it is already there
			if (!m_TriggeredEventsHashtable.ContainsKey(handler))
			{
				m_TriggeredEventsHashtable.Add(handler, guid);

				if(m_TriggeredEventsHashtable.Count > 200)
                {
					PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "ListSequenceAlgorithm.AddTriggeredEventHandler() - Number of event handlers > 200, memory problems possible");
				}
			}
			Monitor.Exit(this);
		}
	
		public void RemoveTriggeredEventHandler (System.EventHandler handler, System.Guid guid)
		{
			Monitor.Enter(this);
			if (m_TriggeredEventsHashtable != null)
			{
				m_TriggeredEventsHashtable.Remove(handler);
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Target of m_FireTriggerDelegate, which is attached to the receiver for every trigger
		/// source, including free run.
		/// </summary>
		public void FireTriggered (System.Object sender, System.EventArgs args)
		{
			if (m_TriggeredEventsHashtable == null)
				return;

			Monitor.Enter(this);

			// Get all the delegates that have been registered as triggered listeners.
			IEnumerator myEnumerator = m_TriggeredEventsHashtable.Keys.GetEnumerator();
            var myArray = new ArrayList();

			while (myEnumerator.MoveNext()) myArray.Add(myEnumerator.Current);

			myEnumerator = myArray.GetEnumerator();

			while (myEnumerator.MoveNext())
			{
                System.EventHandler handler = null;
                
                try 
				{
                    handler = (System.EventHandler)myEnumerator.Current;

                    System.Guid currGuid = (System.Guid)m_TriggeredEventsHashtable[handler];

                    // Same filter as the other events: all handlers at level All, otherwise only
                    // those with the current Guid.
                    if (EventFilterLevel == Agilent.Physics.EventFilterLevel.All ||
                    	currGuid == m_Inputs.Guid)
                    {
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, TriggeredCallback, null);
                        }
                        else
                        {
                            handler(this, args);
                        }
                    }
                }
                catch (Exception t)
                {
                    PhysicsTrace.TraceException("ListSequenceAlgorithm.FireTriggered()", t);
                    if (handler == null || t is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "ListSequenceAlgorithm.FireTriggered() - Client disconnected, removing from hashtable");
                        m_TriggeredEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends the asynchronous triggered call and drops the handler on a socket failure.
        /// </summary>
        public void TriggeredCallback(IAsyncResult result)
        {
            System.EventHandler handler = null;
            
            try 
			{
                AsyncResult asyncResult = (AsyncResult)result;
                handler = (System.EventHandler)asyncResult.AsyncDelegate;
                handler.EndInvoke(asyncResult);
            }
            catch (Exception t)
            {
                PhysicsTrace.TraceException("ListSequenceAlgorithm.TriggeredCallback()", t);
                if (handler == null || t is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "ListSequenceAlgorithm.TriggeredCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_TriggeredEventsHashtable.Remove(handler);
                }
            }
        }

		/// <summary>
		/// Registers a complete-event handler; FireComplete() later sends it the outputs built by
		/// CompleteAcquisition.
		/// </summary>
		public void AddCompleteEventHandler (CompleteEventHandler handler, Guid guid)
		{
			Monitor.Enter(this);
			if (m_CompleteEventsHashtable == null)
				// ContainsKey only exists for hashtables
				m_CompleteEventsHashtable = new Hashtable();

			// Check to see if it is already there
			if (!m_CompleteEventsHashtable.ContainsKey(handler))
			{
				m_CompleteEventsHashtable.Add(handler, guid);

				if(m_CompleteEventsHashtable.Count > 200)
                {
					PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
				}
			}
			Monitor.Exit(this);
		}
	
		public void RemoveCompleteEventHandler (CompleteEventHandler handler, Guid guid)
		{
			Monitor.Enter(this);
			if (m_CompleteEventsHashtable != null)
			{
				m_CompleteEventsHashtable.Remove(handler);
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Called by FireComplete() with the current outputs; handlers receive this algorithm as
		/// sender whatever sender is passed in.
		/// </summary>
		public void FireComplete (System.Object sender, System.Object args)
		{
			if (m_CompleteEventsHashtable == null)
				return;
			
			Monitor.Enter(this);

			// Get all the delegates that have been registered as complete listeners.
			IEnumerator myEnumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();
            var myArray = new ArrayList();

			while (myEnumerator.MoveNext()) myArray.Add(myEnumerator.Current);

			myEnumerator = myArray.GetEnumerator();

			while (myEnumerator.MoveNext())
			{
                CompleteEventHandler handler = null;
                
                try 
				{
                    handler = (CompleteEventHandler)myEnumerator.Current;

                    System.Guid currGuid = (System.Guid)m_CompleteEventsHashtable[handler];

                    // A client registered under another measurement's Guid is skipped unless the
                    // filter level is All.
                    if (EventFilterLevel == Agilent.Physics.EventFilterLevel.All ||
                    	currGuid == m_Inputs.Guid) 
                    {
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, CompleteCallback, null);
                        }
                        else
                        {
                            handler(this, args);
                        }
                    }
                }
                catch (Exception t)
                {
                    PhysicsTrace.TraceException("ListSequenceAlgorithm.FireComplete()", t);
                    if (handler == null || t is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends the asynchronous complete call and drops the handler on a socket failure.
        /// </summary>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler handler = null;
            
            try 
			{
                AsyncResult asyncResult = (AsyncResult)result;
                handler = (CompleteEventHandler)asyncResult.AsyncDelegate;
                handler.EndInvoke(asyncResult);
            }
            catch (Exception t)
            {
                PhysicsTrace.TraceException("ListSequenceAlgorithm.CompleteCallback()", t);
                if (handler == null || t is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_CompleteEventsHashtable.Remove(handler);
                }
            }
        }
        
		/// <summary>
		/// Registers a sequence-prepared handler; duplicates are ignored and more than 200 only
		/// logs a warning.
		/// </summary>
		public void AddSequencePreparedEventHandler(System.EventHandler handler, System.Guid guid)
		{
			Monitor.Enter(this);
			if (m_SequencePreparedEventsHashtable == null)
				// ContainsKey only exists for hashtables
                m_SequencePreparedEventsHashtable = new Hashtable();

			// Check to see if it is already there
			if (!m_SequencePreparedEventsHashtable.ContainsKey(handler))
			{
				m_SequencePreparedEventsHashtable.Add(handler, guid);

				if(m_SequencePreparedEventsHashtable.Count > 200)
                {
					PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.AddSequencePreparedEventHandler() - Number of event handlers > 200, memory problems possible");
				}
			}
			Monitor.Exit(this);
		}

		public void RemoveSequencePreparedEventHandler(System.EventHandler handler, System.Guid guid)
		{
			Monitor.Enter(this);
			if (m_SequencePreparedEventsHashtable != null)
			{
				m_SequencePreparedEventsHashtable.Remove(handler);
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Installed as the config's SequencePreparedMethod by configureHW and ConfigureSimulation.
		/// </summary>
		public void FireSequencePrepared(System.Object sender, System.EventArgs args)
		{
			if (m_SequencePreparedEventsHashtable == null)
				return;

			Monitor.Enter(this);

			// Get all the delegates that have been registered as sequence prepared listeners.
			IEnumerator myEnumerator = m_SequencePreparedEventsHashtable.Keys.GetEnumerator();
            var myArray = new ArrayList();

			while (myEnumerator.MoveNext()) myArray.Add(myEnumerator.Current);

			myEnumerator = myArray.GetEnumerator();

			while (myEnumerator.MoveNext())
			{
                System.EventHandler handler = null;

                try 
				{
                    handler = (System.EventHandler)myEnumerator.Current;

                    System.Guid currGuid = (System.Guid)m_SequencePreparedEventsHashtable[handler];

                    if (EventFilterLevel == Agilent.Physics.EventFilterLevel.All ||
                        currGuid == m_Inputs.Guid)
                    {
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, SequencePreparedCallback, null);
                        }
                        else
                        {
                            handler(this, args);
                        }
                    }
                }
                catch (Exception t)
                {
                    PhysicsTrace.TraceException("ListSequenceAlgorithm.FireSequencePrepared()", t);
                    if (handler == null || t is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "ListSequenceAlgorithm.FireSequencePrepared() - Client disconnected, removing from hashtable");
                        m_SequencePreparedEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends the asynchronous sequence-prepared call and drops the handler on a socket failure.
        /// </summary>
        public void SequencePreparedCallback(IAsyncResult result)
        {
            System.EventHandler handler = null;
            
            try 
			{
                AsyncResult asyncResult = (AsyncResult)result;
                handler = (System.EventHandler)asyncResult.AsyncDelegate;
                handler.EndInvoke(asyncResult);
            }
            catch (Exception t)
            {
                PhysicsTrace.TraceException("ListSequenceAlgorithm.SequencePreparedCallback()", t);
                if (handler == null || t is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "ListSequenceAlgorithm.SequencePreparedCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_SequencePreparedEventsHashtable.Remove(handler);
                }
            }
        }
            
		/// <summary>
		/// Registers a handler for the per-acquisition events raised from
		/// FireAcquisitionCompleteEvent.
		/// </summary>
		public void AddAcquisitionCompleteEventHandler(AcquisitionCompleteEventHandler handler, Guid guid)
		{
			Monitor.Enter(this);
			if (m_AcquisitionCompleteEventsHashtable == null)
				// ContainsKey only exists for hashtables
				m_AcquisitionCompleteEventsHashtable = new Hashtable();

			// Check to see if it is already there
			if (!m_AcquisitionCompleteEventsHashtable.ContainsKey(handler))
			{
				m_AcquisitionCompleteEventsHashtable.Add(handler, guid);

				if(m_AcquisitionCompleteEventsHashtable.Count > 200)
                {
					PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.AddAcquisitionCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
				}
			}
			Monitor.Exit(this);
		}
	
		public void RemoveAcquisitionCompleteEventHandler(AcquisitionCompleteEventHandler handler, Guid guid)
		{
			Monitor.Enter(this);
			if (m_AcquisitionCompleteEventsHashtable != null)
			{
				m_AcquisitionCompleteEventsHashtable.Remove(handler);
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// Called once per finished acquisition with AcquisitionCompleteEventArgs carrying its
		/// index and results.
		/// </summary>
		public void FireAcquisitionComplete(Object sender, Object args)
		{
			if (m_AcquisitionCompleteEventsHashtable == null)
				return;

			Monitor.Enter(this);

			// Get all the delegates that have been registered as acquisition complete listeners.
			IEnumerator myEnumerator = m_AcquisitionCompleteEventsHashtable.Keys.GetEnumerator();
            var myArray = new ArrayList();

			while (myEnumerator.MoveNext()) myArray.Add(myEnumerator.Current);

			myEnumerator = myArray.GetEnumerator();

			while (myEnumerator.MoveNext())
			{
                AcquisitionCompleteEventHandler handler = null;
                
                try
				{
                    handler = (AcquisitionCompleteEventHandler)myEnumerator.Current;

                    var guid = (System.Guid)m_AcquisitionCompleteEventsHashtable[handler];

                    if (EventFilterLevel == Agilent.Physics.EventFilterLevel.All ||
                        guid == m_Inputs.Guid)
                    {
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, AcquisitionCompleteCallback, null);
                        }
                        else
                        {
                            handler(this, args);
                        }
                    }
                }
                catch (Exception t)
                {
                    PhysicsTrace.TraceException("ListSequenceAlgorithm.FireAcquisitionComplete()", t);
                    if (handler == null || t is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.FireAcquisitionComplete() - Client disconnected, removing from hashtable");
                        m_AcquisitionCompleteEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends the asynchronous acquisition-complete call and drops the handler on a socket
        /// failure.
        /// </summary>
        public void AcquisitionCompleteCallback(IAsyncResult result)
        {
            AcquisitionCompleteEventHandler handler = null;

            try
			{
                AsyncResult asyncResult = (AsyncResult)result;

                handler = (AcquisitionCompleteEventHandler)asyncResult.AsyncDelegate;
                handler.EndInvoke(asyncResult);
            }
            catch (Exception t)
            {
                PhysicsTrace.TraceException("ListSequenceAlgorithm.AcquisitionCompleteCallback()", t);
                if (handler == null || t is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "ListSequenceAlgorithm.AcquisitionCompleteCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_AcquisitionCompleteEventsHashtable.Remove(handler);
                }
            }
        }
#endregion
    }
}
