/*
 * Runs a hardware self-test that drives the instrument's RF source and measures the signal back
 * through the RF input/output path, then reports pass or fail to registered clients. Execute picks
 * the sub-tests from the requested test type and ORs their failure flags together. Its finally
 * block writes the result log, stores the flag and error info in the outputs and closes the log
 * file. The loopback and list-sequence tests build requests through a PhysicsRequestFactory and
 * run them on sub-algorithms created in the constructor. They turn IQ samples into dBm with
 * ComputePower and check each reading against a window of ±13.5 dB around the set source power,
 * after removing an assumed path loss. Completion handlers live in a hashtable keyed by handler
 * and guarded by a monitor on the instance, and FireComplete delivers the stored outputs to them,
 * filtered by request Guid.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics;
using Agilent.SAPhysics.CRFSPlay;
using Agilent.SAPhysics.ListSequence;
using Agilent.SAPhysics.CapturePlayback;
using Agilent.SAPhysics.IQPairs;
using Agilent.SAPhysics.ResourceLock;
using Agilent.ObtPhysics;
using HADS;
using System.Timers;
using System.Threading;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.Remoting.Messaging;


namespace Agilent.SAPhysics.RFIOSelfTest
{
    /// <summary>
    /// The Physics Layer's implementation of the RFIO self-test algorithm.
    /// The algorithm accepts a parameters object and fires a CompleteEventHandler when the test has finished.
    /// </summary>
    public class RFIOSelfTestAlgorithm : PhysicsAlgorithm, IRFIOSelfTestEventsAlgorithm
    {
        double[] srcPowerLimitArr = { -23.1, -17, -54.1, -47 };
        // Inputs 
        private RFIOSelfTestParameters m_Inputs = null;
        // Outputs
        private CompleteEventArgs m_Outputs = null;
        //sub module 
        private CRFSPlayAlgorithm m_CRFSPlayAlgorithm = null;
        private IQPairsAlgorithm m_IQPairsAlgorithm = null;
        private ListSequenceAlgorithm m_ListSequenceAlgorithm = null;
        private CapturePlaybackAlgorithm m_CapturePlaybackAlgorithm = null;
        private ResourceLockAlgorithm m_ResourceLockAlgorithm = null;

        private RFIOSelfTestUtils m_RFIOSelfTestUtils = null;
        /// <summary>
        /// Assumed path loss in dB from source output to receiver input. Measurements subtract it
        /// before limit checks, so subtracting -18 adds 18 dB back. List-sequence setup adds it to
        /// the source power to predict the receiver input level, so a -30 dBm source is ranged for
        /// -48 dBm.
        /// </summary>
        private const double DeltaPowerInDb = -18;


        private IPimReceiver m_Receiver = null;
        private IPimSource m_Source = null;
        private IPimDiagAccess diagAccessObject = null;

        private HardwareManager m_HardwareManager = null;
        private HADS.ResourceManager m_ResourceManager = null;
        /// <summary>
        /// Handle of the amplitude-source lock while it is held, and Guid.Empty when none is held.
        /// AcquireResourceLock sets and clears it, and SetupDefaultListSequenceRequest copies it
        /// into the request as ResourceHandle.
        /// </summary>
        private Guid m_ResourceGuid = System.Guid.Empty;
        /// <summary>
        /// Maps each registered CompleteEventHandler to the request Guid it was added with. It is
        /// created lazily on the first add, so it stays null until a handler registers.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable = null;

        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="server"></param>
        public RFIOSelfTestAlgorithm(PhysicsServer server)
            : base(server)
        {
            // Hardware and resource managers come from process-wide singletons, so every instance
            // of this algorithm talks to the same receiver, source and lock manager.
            m_HardwareManager = HADS.HardwareFactory.Instance.HardwareManager;
            m_ResourceManager = HADS.ResourceManager.Instance;
            m_Receiver = m_HardwareManager.GetReceiver();
            m_Source = m_HardwareManager.GetSource();
            // The "as" cast yields null when the receiver does not implement IPimDiagAccess, so
            // this field may be null.
            diagAccessObject = m_Receiver as IPimDiagAccess;
            m_RFIOSelfTestUtils = new RFIOSelfTestUtils();

            // Each sub-algorithm is fetched from the server by name for internal use. The direct
            // casts throw InvalidCastException if the server hands back a different type.
            if (m_CRFSPlayAlgorithm == null)
            {
                m_CRFSPlayAlgorithm = (CRFSPlayAlgorithm)server.InitializeAlgorithmForInternalUse("CRFSPlay");
            }
            if (m_IQPairsAlgorithm == null)
            {
                m_IQPairsAlgorithm = (IQPairsAlgorithm)m_server.InitializeAlgorithmForInternalUse("IQPairs");
            }
            if (m_ListSequenceAlgorithm == null)
            {
                m_ListSequenceAlgorithm = (ListSequenceAlgorithm)m_server.InitializeAlgorithmForInternalUse("ListSequence");
            }
            if (m_CapturePlaybackAlgorithm == null)
            {
                m_CapturePlaybackAlgorithm = (CapturePlaybackAlgorithm)m_server.InitializeAlgorithmForInternalUse("CapturePlayback");
            }
            if (m_ResourceLockAlgorithm == null)
            {
                m_ResourceLockAlgorithm = (ResourceLockAlgorithm)m_server.InitializeAlgorithmForInternalUse("ResourceLock");
            }
        }

      
        /// <summary>
        /// Indicates if this algorithm is required to be executed in an exclusive manner.
        /// </summary>
        public override bool ExclusiveExecution { get { return true; } }

        /// <summary>
        /// Executes the algorithm.
        /// </summary>
        /// <param name="parameters">The parameters to the algorithm taken from <see cref="RFIOSelfTestAlgorithm.Execute"/>.</param>
        public override void Execute(IPhysicsParameters parameters)
        {
            // True means the self-test failed. Every sub-test follows the same convention and
            // returns true on failure.
            bool selfTestFailed = false;
            try
            {
                // If parameters is not RFIOSelfTestParameters, m_Inputs becomes null and the
                // switch throws. The catch below then records a failure, and m_Outputs already
                // exists for the finally block.
                m_Inputs = parameters as RFIOSelfTestParameters;
                m_Outputs = new CompleteEventArgs();

                switch (m_Inputs.TestType)
                {
                    case RFIOSelfTestType.All:
                        // The compound |= evaluates its right side every time, so in All mode each
                        // sub-test still runs after an earlier one has failed, and any single
                        // failure marks the whole run as failed.
                        selfTestFailed = FpgaVersionTest();
                        selfTestFailed |= PowerLevelTest();
                        selfTestFailed |= LoopbackTest();
                        selfTestFailed |= ListSequenceTest();
                        break;
                    case RFIOSelfTestType.FPGAVersion:
                        selfTestFailed = FpgaVersionTest();
                        break;
                    case RFIOSelfTestType.PowerLevel:
                        selfTestFailed = PowerLevelTest();
                        break;
                    case RFIOSelfTestType.Loopback:
                        selfTestFailed = LoopbackTest();
                        break;
                    case RFIOSelfTestType.ListSequence:
                        selfTestFailed = ListSequenceTest();
                        break;
                    default:
                        // An unrecognised test type runs nothing and counts as a failure.
                        selfTestFailed = true;
                        break;

                }

            }
            catch (Exception exp)
            {
                // Any exception escaping a sub-test is logged and turned into a failed result
                // instead of propagating to the caller.
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.AmpCharacterize, null, exp);
                selfTestFailed = true;
            }
            finally
            {
                // Runs on both success and failure, so the result string is always written,
                // m_Outputs always carries the pass/fail flag and error info for FireComplete, and
                // the log file is always closed.
                m_RFIOSelfTestUtils.WriteCurrentTestResultString();
                m_Outputs.SetIsTestFail(selfTestFailed);
                m_Outputs.setInformation(RetrieveErrorInfo());
                m_RFIOSelfTestUtils.CloseLogFile();
            }
        }


        /// <summary>
        /// Hands the outputs from the most recent Execute to the two-argument overload. Called
        /// before any Execute, it passes null as the event arguments.
        /// </summary>
        public override void FireComplete()
        {
            FireComplete(this, m_Outputs);
        }

        /// <summary>
        /// Writes only the log header and reports a pass (false); no hardware is queried.
        /// </summary>
        private bool FpgaVersionTest()
        {
            bool result = false;
            m_RFIOSelfTestUtils.WriteHeader("FpgaVersionTest");

            return result;
        }

        /// <summary>
        /// Writes only the log header and reports a pass (false); no hardware is queried.
        /// </summary>
        private bool PowerLevelTest()
        {
            m_RFIOSelfTestUtils.WriteHeader("PowerLevelTest");
            return false;
        }

        /// <summary>
        /// Builds a single-step source request and an IQ capture request with defaults, then
        /// inverts the measurement result. DoLoopbackMeasurements returns true on pass, while
        /// callers of this method expect true on failure.
        /// </summary>
        private bool LoopbackTest()
        {
            string header = "Pwr/Freq";
            m_RFIOSelfTestUtils.WriteSpacialHeader("LoopbackTest", header);

            PhysicsRequestFactory factory = new PhysicsRequestFactory(this.m_server);

            //Setup CRFSPlay
            CRFSPlayRequest aCRFSPlayRequest = factory.ConstructRequest("CRFSPlay") as CRFSPlayRequest;
            // One time step is enough because SetAndExecuteSourceRequest only rewrites step 0 for
            // each frequency and power.
            int timeStepNumber = 1;
            SetupDefaultSourceRequest(aCRFSPlayRequest, timeStepNumber);

            IQPairsRequest aIQPairsRequest = factory.ConstructRequest("IQPairs") as IQPairsRequest;
            SetupDefaultIqRequest(aIQPairsRequest);

            return !DoLoopbackMeasurements(aIQPairsRequest, aCRFSPlayRequest);
        }

        /// <summary>
        /// Visits four frequencies. At each one it loads a three-step source amplitude list and
        /// plays it, then takes the amplitude-source lock. It runs a list sequence of three
        /// acquisitions, reads back each capture's power and checks it against its step's source
        /// level, then releases the lock. A failed source run, lock or acquisition logs a line and
        /// stops the frequency loop. The same request objects are reused for every frequency.
        /// </summary>
        private  bool ListSequenceTest()
        {
            bool result = true;
            bool selfTestFailed = false;
            m_RFIOSelfTestUtils.WriteHeader("ListSequenceTest");
            PhysicsRequestFactory factory = new PhysicsRequestFactory(this.m_server);
            //Setup CRFSPlay
            CRFSPlayRequest aCRFSPlayRequest = factory.ConstructRequest("CRFSPlay") as CRFSPlayRequest;
            
           
            // Setup ListSequence control request
            ListSequenceRequest aListSequenceRequest = factory.ConstructRequest("ListSequence") as ListSequenceRequest;

            // Setup CapturePlayback control request
            CapturePlaybackRequest aCapturePlaybackRequest = factory.ConstructRequest("CapturePlayback") as CapturePlaybackRequest;

            ResourceLockRequest aResourceLockRequest = factory.ConstructRequest("ResourceLock") as ResourceLockRequest;

            // Source steps in dBm. The step count drives the source list, the number of
            // acquisitions and the size of the measurement array, so measurement idx lines up with
            // source step idx.
            double[] srcPowerListCanditateArr = { -30, -40, -30 };
            double[] freqArray = { 893E6, 1987.6E6,2450E6, 5810E6 };
            int expectedNumSteps = srcPowerListCanditateArr.Length;
            for (int freqIdx = 0; freqIdx < freqArray.Length; freqIdx++)
            {
                double freqDouble = freqArray[freqIdx];
                int numSteps = srcPowerListCanditateArr.Length;
                SetupSourcelistSequenceTestRequest(aCRFSPlayRequest, srcPowerListCanditateArr, numSteps, freqDouble);

                result = ExecuteCRFSPlayRequest(aCRFSPlayRequest);
                if (result == false)
                {
                    m_RFIOSelfTestUtils.WriteLine("ExecuteCRFSPlayRequest failed");
                    break;
                }

                // The lock is taken after the source is playing and before the list-sequence
                // setup, because that setup copies m_ResourceGuid into the request's
                // ResourceHandle. If the lock is refused, m_ResourceGuid is left empty and nothing
                // needs releasing.
                result = AcquireResourceLock(aResourceLockRequest, true);
                if (result == false)
                {
                    m_RFIOSelfTestUtils.WriteLine("AcquireResourceLock failed");
                    break;
                }

                SetupDefaultListSequenceRequest(aListSequenceRequest, numSteps, freqDouble, srcPowerListCanditateArr);
                double[] measuredPowerListArr;
                result = ExecuteListSequenceRequestAndAverageData(aListSequenceRequest, aCapturePlaybackRequest, expectedNumSteps, out measuredPowerListArr);
                if (result == false)
                {
                    m_RFIOSelfTestUtils.WriteLine("ExecuteListSequenceRequestAndAverageData failed");
                    // Releases the lock before leaving the loop so a failed acquisition does not
                    // leave the amplitude source held.
                    AcquireResourceLock(aResourceLockRequest, false);
                    break;
                }

                double totalPowerLoss = DeltaPowerInDb;
                int measurementIdx = 0;
                for (int idx = 0; idx < srcPowerListCanditateArr.Length; idx++)
                {
                    StringBuilder pwrSettings = new StringBuilder();
                    pwrSettings.AppendFormat("Freq{0, -2} ", freqDouble);
                    pwrSettings.AppendFormat("Pwr(dBm):{0, -5:0.0}", srcPowerListCanditateArr[idx]);

                    // Example: a step set to -40 dBm reads -58 dBm. -58 - (-18) = -40, which lies
                    // inside [-53.5, -26.5]. CheckLimit's result is ORed into the failure flag, so
                    // a true result from it marks the test failed.
                    selfTestFailed |= m_RFIOSelfTestUtils.CheckLimit(pwrSettings.ToString(), measuredPowerListArr[measurementIdx] - totalPowerLoss, srcPowerListCanditateArr[idx] - 13.5, srcPowerListCanditateArr[idx] + 13.5);
                    measurementIdx++;
                }

                // Released at the end of each frequency so the next iteration can acquire it
                // again; acquiring while a handle is already registered returns false.
                AcquireResourceLock(aResourceLockRequest, false);
            }


            // Reports failure if the loop stopped early on a failed step or if any reading was
            // outside its limits.
            return !result || selfTestFailed;
        }

        /// <summary>
        /// Runs the list sequence synchronously and copies each acquisition's actual sample
        /// interval and IF bandwidth back into the request. It then reads every capture through
        /// CapturePlayback as double IQ pairs and converts each to dBm. measuredPower has
        /// stepNumber slots, starting at 0.0, filled in acquisition order. Returns false on a null
        /// result, an exception (including ADC over-range) or a pending abort.
        /// </summary>
        private bool ExecuteListSequenceRequestAndAverageData(ListSequenceRequest aListSequenceRequest, CapturePlaybackRequest aCapturePlaybackRequest, int stepNumber, out double[] measuredPower)
        {
            bool result = true;
            
            measuredPower = new double[stepNumber];

            try
            {
                // A null or differently typed result is treated as a failed run without raising an
                // error.
                Agilent.SAPhysics.ListSequence.CompleteEventArgs args = m_ListSequenceAlgorithm.InternalExecute(aListSequenceRequest.PhysicsParameters, m_currentAbortHandler, true) as Agilent.SAPhysics.ListSequence.CompleteEventArgs;
                if (args == null)
                {
                    result = false;
                }
                else
                {
                    // raise an exception if we see  over-range here
                    if (args.ADCOverRange)
                    {
                        // Over-range is thrown on purpose so the catch below logs it and the
                        // method reports failure instead of returning clipped power readings.
                        throw new Exception("ADC over range!");
                    }

                    // Pass the sample time and actual IF BW to CapturePlaybackRequestParams
                    for (int idx = 0; idx < args.Acquisitions.Length; idx++)
                    {
                        // Assumes the returned acquisitions are in the same order as the request's
                        // acquisition info array; the index is shared between the two.
                        aListSequenceRequest.ListSequenceAcquisitionInfo[idx].SampleTime = args.Acquisitions[idx].SampleInterval;
                        aListSequenceRequest.ListSequenceAcquisitionInfo[idx].IFBW = args.Acquisitions[idx].ActualIFBW;
                    }

                    for (int idx = 0; idx < args.Acquisitions.Length; idx++)
                    {

                        // Each capture is read back by the acquisition Guid created during setup,
                        // under the same resource handle as the list sequence. Offset 0 with the
                        // acquisition's point count reads the whole capture.
                        aCapturePlaybackRequest.CaptureID = aListSequenceRequest.ListSequenceAcquisitionInfo[idx].AcquisitionId;
                        aCapturePlaybackRequest.ResourceHandle = aListSequenceRequest.ResourceHandle;
                        aCapturePlaybackRequest.Channel = 1;
                        aCapturePlaybackRequest.Operation = OperationEnum.Read;
                        aCapturePlaybackRequest.Offset = 0;
                        aCapturePlaybackRequest.Length = args.Acquisitions[idx].AcquisitionPoints;
                        aCapturePlaybackRequest.DataFormat = DataFormatEnum.IQPairsDouble;

                        Agilent.SAPhysics.CapturePlayback.CompleteEventArgs cpargs = m_CapturePlaybackAlgorithm.InternalExecute(aCapturePlaybackRequest.PhysicsParameters, m_currentAbortHandler, true) as Agilent.SAPhysics.CapturePlayback.CompleteEventArgs;
                        {
                            // don't want to compute the power for certain ops
                            measuredPower[idx] = -174;
                            if (aCapturePlaybackRequest.Operation == OperationEnum.Read)
                            {
                                measuredPower[idx] = ComputePower(cpargs.Data, (int)cpargs.DataLength);
                            }
                        }
                    }
                }

            }
            catch (Exception exp)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.AmpCharacterize, null, exp);
                result = false;
            }

            // The abort check runs even after a successful run, so a requested abort always turns
            // the result into a failure.
            if (m_currentAbortHandler.abortRequested() == true)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Creates one acquisition per source step, all at freq. Each acquisition's front end is
        /// ranged for the expected input power srcPowerArr[idx] + DeltaPowerInDb. srcPowerArr must
        /// hold at least stepsAtEachFreq entries. acqIdx and idx advance together.
        /// </summary>
        private void SetupDefaultListSequenceRequest(ListSequenceRequest aListSequenceRequest, int stepsAtEachFreq, double freq, double[] srcPowerArr)
        {
            aListSequenceRequest.NumAcquisitions = stepsAtEachFreq;
            aListSequenceRequest.ListSequenceAcquisitionInfo = new ListSequenceAcquisitionInfo[aListSequenceRequest.NumAcquisitions];

            int acqIdx = 0;

            for (int idx = 0; idx < stepsAtEachFreq; idx++)
            {
                // Create and initialize
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx] = new ListSequenceAcquisitionInfo();

                Agilent.SAPhysics.PowerRanging.ModularFrontEndSetup modularFrontEndSetup = new Agilent.SAPhysics.PowerRanging.ModularFrontEndSetup();

                modularFrontEndSetup.SetFrequency(freq);
                // Example: a -30 dBm source step is ranged as a -48 dBm input.
                modularFrontEndSetup.SetInputPower(srcPowerArr[idx] + DeltaPowerInDb);
                modularFrontEndSetup.SetMixerLevelOffset(0.0);
                modularFrontEndSetup.SetRangingMode(Agilent.SAPhysics.PowerRanging.PowerRangingMode.BestDynamicRange);

                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].FrontEndSetup = modularFrontEndSetup;

                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].CenterFrequency = freq;
                // Each acquisition is 100 ms long with 1 ms recovery, a 1 MHz requested IF
                // bandwidth and a 0.8 µs requested sample time. The actual values reported by the
                // run are copied back afterwards.
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].AcquisitionTime = 0.1;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].AcquisitionRecovery = 0.001;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].AutoFeGain = 0.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].IFBW = 1e6;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].NumPowerAccumulations = 1;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].AcquisitionId = Guid.NewGuid();
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].ChannelFilterShape = ChannelFilterShapeEnum.Gaussian;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].CaptureType = CaptureType.Rect;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].ElecAttBypass = true;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].ElecAttenuation = 0.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].SampleTime = 0.8E-06;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].TriggerDelay = 0.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].TriggerHoldoff = 0.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].TriggerLevel = -20.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].TriggerGlitchMaskHigh = 0.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].TriggerGlitchMaskLow = 0.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].TriggerSlope = TriggerSlope.Rise;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].TriggerTimeout = 0.0;

                // One accumulation window per acquisition, each starting 1 ms in and nominally
                // lasting 10 ms.
                PowerAccumulationInfo[] powerAccInfo = new PowerAccumulationInfo[aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].NumPowerAccumulations];
                for (int cnt = 0; cnt < aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].NumPowerAccumulations; cnt++)
                {
                    powerAccInfo[cnt] = new PowerAccumulationInfo();
                    powerAccInfo[cnt].PowerAccDelay = 0.001;
                    powerAccInfo[cnt].PowerAccTime = 0.01;

                    // Round the power acquisitions up to be multiples of 4 samples
                    ulong powerAccNumPoints = (ulong)(powerAccInfo[cnt].PowerAccTime / aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].SampleTime);
                    // Masking with 0x3 keeps the low two bits, which equals the point count modulo
                    // 4.
                    ulong remainder = powerAccNumPoints & 0x3;
                    if (remainder != 0)
                    {
                        // Adding 4 then clearing the low two bits rounds up to the next multiple
                        // of 4. For example, 12501 points becomes 12505 and then 12504. The window
                        // time is then recomputed as points × sample time, while counts already
                        // divisible by 4 keep their original time.
                        powerAccNumPoints += 4;
                        powerAccNumPoints &= ~0x3UL;
                        powerAccInfo[cnt].PowerAccTime = powerAccNumPoints * aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].SampleTime;
                    }
                }
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].PowerAccumulationInfo = powerAccInfo;

                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].PreAmpMode = PreAmpMode.Normal;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].TriggerSource = TriggerSource.External1;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].Trigger1Output = TriggerOutType.InternalTuning;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].SourceOutput = CRFSourceRFIO.RFOut;
                
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].SignalInput = SignalInput.RFIO;
                aListSequenceRequest.ListSequenceAcquisitionInfo[acqIdx].InternalTriggerOutput = true;
                acqIdx++;
            }
            // The request object is reused for every frequency, so its marshalling buffers are
            // cleared on each setup.
            aListSequenceRequest.DataMarshallingObject.ClearBuffers();
            // m_ResourceGuid must already hold the lock handle from AcquireResourceLock at this
            // point.
            aListSequenceRequest.ResourceHandle = m_ResourceGuid;
            aListSequenceRequest.DCCoupled = false;
            aListSequenceRequest.FrequencyReferenceSource = FrequencyReferenceType.Internal;
            aListSequenceRequest.IFType = IFTypes.IQ;
            aListSequenceRequest.IFWideMax = false;
            aListSequenceRequest.MechanicalAttenuatorBypass = false;
            aListSequenceRequest.MechAttenuation = 10;
            aListSequenceRequest.PreFilterEnable = PreFilterEnable.PreFilterFiltered;
            aListSequenceRequest.SignalInput = SignalInput.RFIO;
            aListSequenceRequest.UseExternalSwitchBox = false;
            aListSequenceRequest.UsePreselector = false;
            aListSequenceRequest.AutoFeGainMode = true;
        }

        /// <summary>
        /// With acquire true, it returns false and leaves m_ResourceGuid empty if the manager
        /// already reports a handle for the amplitude-source lock. Otherwise it acquires the lock
        /// under a fresh Guid, stores the returned handle and returns true. With acquire false, it
        /// releases the stored handle if there is one and returns the release result; with no
        /// handle stored it returns true.
        /// </summary>
        private bool AcquireResourceLock(Agilent.SAPhysics.ResourceLock.ResourceLockRequest aResourceLockRequest, bool acquire)
        {
            bool result = true;

            if (acquire == true)
            {
                // "Ask the ResourceManager" 
                List<ResourcesToAcquireEnum> resourcesToAcquire = new List<ResourcesToAcquireEnum>();
                resourcesToAcquire.Add(ResourcesToAcquireEnum.AmplitudeSourceLock);

                Guid guid = Guid.NewGuid();
                m_ResourceGuid = m_ResourceManager.GetHandleFromResource(ResourcesToAcquireEnum.AmplitudeSourceLock);
                if (m_ResourceGuid != Guid.Empty)
                {
                    m_ResourceGuid = Guid.Empty;
                    return false;
                }

                Hashtable resourceRequestingRecordCollection = new Hashtable();
                resourceRequestingRecordCollection.Add(resourceRequestingRecordCollection, guid);
                m_ResourceGuid = m_ResourceManager.AcquireResource(resourcesToAcquire, resourceRequestingRecordCollection, guid);
            }
            else
            {
                if (m_ResourceGuid != Guid.Empty)
                {
                    List<Guid> guidsToRelease = new List<Guid>();
                    guidsToRelease.Add(m_ResourceGuid);
                    result = m_ResourceManager.ReleaseResource(guidsToRelease);
                    // The handle is cleared even if release fails, so a repeated release call does
                    // nothing.
                    m_ResourceGuid = Guid.Empty;
                }

            }

            return result;
        }

        /// <summary>
        /// Rebuilds the time steps from defaults, then gives each step its amplitude from
        /// amplitudeList at freq with list playback and list triggering on RF Out. amplitudeList
        /// must have at least stepsOfeachFreq entries. It always returns true.
        /// </summary>
        private bool SetupSourcelistSequenceTestRequest(CRFSPlayRequest aCRFSPlayRequest,  double[] amplitudeList, int stepsOfeachFreq, double freq)
        {
            SetupDefaultSourceRequest(aCRFSPlayRequest, stepsOfeachFreq);

            int idx = 0;
            for (int step = 0; step < stepsOfeachFreq; step++)
            {
                aCRFSPlayRequest.RFPath = CRFSourceRFIO.RFOut;
                aCRFSPlayRequest.TimeStepData[idx].TriggerSource = CRFSTriggerSource.List;
                aCRFSPlayRequest.TimeStepData[idx].Amplitude = amplitudeList[step];
                aCRFSPlayRequest.TimeStepData[idx].Frequency = freq;
                aCRFSPlayRequest.TimeStepData[idx].PlaybackMode = CRFSPlaybackMode.List;
                aCRFSPlayRequest.TimeStepData[idx].RFPath = CRFSourceRFIO.RFOut;
                idx++;
            }

            return true;
        }

        /// <summary>
        /// Replaces TimeStepData with a fresh list, so any steps from a previous use of the request
        /// are discarded before the defaults are filled in.
        /// </summary>
        private void SetupDefaultSourceRequest(CRFSPlayRequest aCRFSPlayRequest, int numOfSteps)
        {
            List<TimeStepData> TimeStepDataList = new List<TimeStepData>();

            aCRFSPlayRequest.OperatingMode = CRFSOperatingMode.Continuous;
            aCRFSPlayRequest.ALCOpenLoop = false;
            aCRFSPlayRequest.ResourceHandle = Guid.Empty;
            aCRFSPlayRequest.RFPath = CRFSourceRFIO.RFOut;
            aCRFSPlayRequest.TimeStepData = TimeStepDataList;
            aCRFSPlayRequest.TriggerInSlope = TriggerSlope.Rise;
            aCRFSPlayRequest.TriggerOutPolarity = TriggerOutPolarity.Normal;
            aCRFSPlayRequest.UseExternalSwitchBox = false;
            aCRFSPlayRequest.OutputAtten = 0;

            SetupDefaultSourceSteps(TimeStepDataList, numOfSteps);
        }

        /// <summary>
        /// The first step is fully defaulted to -10 dBm at 1 GHz, free-running with RF on. Each
        /// further step is a clone of it, so a stepNumber of 0 or 1 still yields exactly one step.
        /// </summary>
        private void SetupDefaultSourceSteps(List<TimeStepData> timeStepDataList, int stepNumber)
        {
            TimeStepData SourceSetting = new TimeStepData();
            SourceSetting.Amplitude = -10;
            SourceSetting.Deviation = 0.0;
            SourceSetting.Duration = 0.0;
            SourceSetting.Frequency = 1E+9;
            SourceSetting.FrequencyOffset = 0.0;
            SourceSetting.ID = "";
            SourceSetting.MarkerPolarity = 0;
            SourceSetting.ModulationDepth = 0.0;
            SourceSetting.ModulationRate = 0.0;
            SourceSetting.ModulationType = CRFSModulationType.None;
            SourceSetting.PlaybackMode = CRFSPlaybackMode.List;
            SourceSetting.PlayCount = 1;
            SourceSetting.PulseRouting = 0;
            SourceSetting.RFBlankDuringTransition = false;
            SourceSetting.RFOutputOn = true;
            SourceSetting.RFPath = CRFSourceRFIO.RFOut;
            SourceSetting.RMS = 0;
            SourceSetting.RuntimeScaling = 100.0;
            SourceSetting.SampleRate = 10.0E+6;
            SourceSetting.TriggerSource = CRFSTriggerSource.FreeRun;
            SourceSetting.TriggerOutSelection = CRFSTriggerOutSelection.RouteSelectedStates;
            SourceSetting.UserDefinedDataMarkRouting = 0;
            SourceSetting.WaveformType = CRFSWaveformType.RFWaveform;

            // Eight-element arrays for the external outputs; SetAndExecuteSourceRequest writes all
            // eight entries of step 0 and relies on this length.
            SourceSetting.ExternalTxOutOn = new bool[8];
            SourceSetting.ExternalTxAmpCorrection = new double[8];
            SourceSetting.ExternalTxOutOn[0] = false;

            timeStepDataList.Add(SourceSetting);

            //Now add other steps base on stepNO.
            for (int number = 1; number < stepNumber; number++)
            {
                TimeStepData newTimeStepData = new TimeStepData();
                newTimeStepData = (TimeStepData)SourceSetting.Clone();
                SourceSetting.ID = "";
                timeStepDataList.Add(newTimeStepData);
            }
        }

        /// <summary>
        /// Sets defaults for IQ captures from memory on the RFIO input. The 1 GHz centre is
        /// overwritten with each test frequency in DoLoopbackMeasurements.
        /// </summary>
        private void SetupDefaultIqRequest(IQPairsRequest iqPairsRequest)
        {
            iqPairsRequest.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Memory;
            iqPairsRequest.IQAccuracyMode = true;
            iqPairsRequest.SignalInput = SignalInput.RFIO;
            iqPairsRequest.CenterFrequency = 1000e+6;
            iqPairsRequest.AutoFeGainMode = true;
            iqPairsRequest.UseExternalSwitchBox = false;
            iqPairsRequest.ExternalRxInSwitch = ExternalSignalInput.InvalidEnumValue;
            iqPairsRequest.DataFormat = Agilent.SAPhysics.IQPairs.DataFormat.IQPairsDouble;
        }



        /// <summary>
        /// Covers two source levels across 25 frequencies, 50 points in all, with power as the
        /// outer loop. At each point it sets the source, captures IQ at the same centre, converts
        /// the capture to dBm and checks it against ±13.5 dB. A failed source or capture run breaks
        /// the frequency loop and then the power loop. Returns true only if all runs succeeded and
        /// every reading passed its limits.
        /// </summary>
        private bool DoLoopbackMeasurements(IQPairsRequest aIQPairsRequest, CRFSPlayRequest aCRFSPlayRequest)
        {
            bool mesurementResult = true;
            bool selfTestFailed = false;
            double totalPowerLoss = DeltaPowerInDb;
            double[] srcPowerArray = {-20, -51 };
            double[] freqArrayMHz = {380,450,490,695,741,893,920,1435,1485,1620,1720,1842.6,
                                  1920,2020,2030,2300,2400,2500,2600,2700,3400,3750,4900,5230,5900};

            // The caller's RF path and signal input are saved here and put back in the finally
            // block, whatever happens in between.
            CRFSourceRFIO rfPath = aCRFSPlayRequest.RFPath;
            SignalInput signalInput =  aIQPairsRequest.SignalInput;
            try
            {
                aCRFSPlayRequest.RFPath = CRFSourceRFIO.RFOut;
                aIQPairsRequest.SignalInput = SignalInput.RFIO;
                for (int srcPwrIdx = 0; srcPwrIdx < srcPowerArray.Length; srcPwrIdx++)
                {
                    double srcAmp = srcPowerArray[srcPwrIdx];
                    for (int freqIdx = 0; freqIdx < freqArrayMHz.Length; freqIdx++)
                    {
                        // Example: 1842.6 MHz becomes 1.8426e9 Hz.
                        double freqHz = freqArrayMHz[freqIdx] * 1e6;
                        
                        mesurementResult = SetAndExecuteSourceRequest(freqHz, srcAmp, aCRFSPlayRequest);
                        if (mesurementResult == false)
                        {
                            break;
                        }

                        aIQPairsRequest.CenterFrequency = freqHz;
                        double measuredPower;
                        mesurementResult = ExecuteIQPairsRequestAndAverageData(aIQPairsRequest, out measuredPower);
                        // An abort stops the current frequency sweep. At the next power level the
                        // source run reports failure because the abort is still pending, which
                        // ends the outer loop.
                        if (mesurementResult == false || m_currentAbortHandler.abortRequested())
                        {
                            break;
                        }
                        StringBuilder pwrFreqSettings = new StringBuilder();
                        // Builds the log label as "power/frequency-in-MHz/", for example
                        // "-20/893/".
                        pwrFreqSettings.AppendFormat("{0}/", srcAmp);
                        pwrFreqSettings.AppendFormat("{0}/", freqHz / 1e6);
                            
                        // Example: at -51 dBm set and -69 dBm measured, -69 + 18 = -51, inside
                        // [-64.5, -37.5], so the point passes.
                        selfTestFailed |= m_RFIOSelfTestUtils.CheckLimit(pwrFreqSettings.ToString(), measuredPower - totalPowerLoss, srcPowerArray[srcPwrIdx] - 13.5, srcPowerArray[srcPwrIdx] + 13.5);
                    }

                    if (mesurementResult == false)
                    {
                        break;
                    }
                }
               
            }
            catch (Exception exp)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.AmpCharacterize, null, exp);
                mesurementResult = false;
            }
            finally
            {
                aCRFSPlayRequest.RFPath = rfPath;
                aIQPairsRequest.SignalInput = signalInput;
                // Returns the source to the default 1 GHz and -10 dBm even after an exception. The
                // result of this call is ignored.
                SetAndExecuteSourceRequest(1e+9, -10, aCRFSPlayRequest);

            }

            return mesurementResult && !selfTestFailed;
        }

        /// <summary>
        /// Rewrites only step 0 of the request, so TimeStepData must hold at least one step whose
        /// ExternalTxOutOn array has at least eight entries.
        /// </summary>
        private bool SetAndExecuteSourceRequest(double freq, double srcAmp, CRFSPlayRequest aCRFSPlayRequest)
        {
          
            aCRFSPlayRequest.TimeStepData[0].Frequency = freq;
            aCRFSPlayRequest.TimeStepData[0].Amplitude = srcAmp;
            for (int i = 0; i < 8; i++)
            {
                aCRFSPlayRequest.TimeStepData[0].ExternalTxOutOn[i] = false;
            }
            
            return ExecuteCRFSPlayRequest(aCRFSPlayRequest);
        }

        /// <summary>
        /// The algorithm's return value is not used. Success means no exception was thrown and no
        /// abort was requested, whether the abort arrived before or during the run.
        /// </summary>
        private bool ExecuteCRFSPlayRequest(CRFSPlayRequest request)
        {
            bool result = true;

            try
            {
                m_CRFSPlayAlgorithm.InternalExecute(request.PhysicsParameters, m_currentAbortHandler, true);
            }
            catch (Exception exception)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.AmpCharacterize, null, exception);
                result = false;
            }

            if (m_currentAbortHandler.abortRequested() == true)
            {
                result = false;
            }

            return result;
        }

        private bool ExecuteIQPairsRequestAndAverageData(IQPairsRequest iqPairsRequest, out double measuredPower)
        {
            bool result = true;
            // -174 dBm is left in place when the capture fails. A null result makes the property
            // access throw, and the catch reports that as failure.
            measuredPower = -174;
            try
            {
                Agilent.SAPhysics.IQPairs.CompleteEventArgs args = m_IQPairsAlgorithm.InternalExecute(iqPairsRequest.PhysicsParameters, m_currentAbortHandler, true) as Agilent.SAPhysics.IQPairs.CompleteEventArgs;
                int stepNumber = args.AcquisitionPoints;
                double[] rawData = args.Data;
                measuredPower =  ComputePower(rawData, stepNumber);
            }
            catch (Exception exp)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.AmpCharacterize, null, exp);
                result = false;
            }

            if (m_currentAbortHandler.abortRequested() == true)
            {
                result = false;
            }
            
            return result;
        }

        // turns raw IQ data into power in dBm
        public static double ComputePower(double[] iqData, int numPoints)
        {
            // iqData holds interleaved I,Q doubles, and numPoints pairs are read, so it needs at
            // least 2 × numPoints entries. Each sample's power is I² + Q². Samples under the
            // threshold are left out of both the sum and the count, and the mean of the rest is
            // returned as 10·log10(mean) + 10. -174 is returned for null or empty data, or when no
            // sample clears the threshold.
            double measuredPower = -174; // don't use -inf !

            if (iqData != null && iqData.Length > 0)
            {
                int count = 0;
                double p = 0.0;
                for (int i = 0; i < numPoints; i++)
                {
                    double realData = iqData[i * 2];
                    double imgData = iqData[i * 2 + 1];
                    double power = realData * realData + imgData * imgData;
                    // The threshold keeps near-zero samples from dragging the average toward
                    // negative infinity.
                    if (power >= 3.980e-19) // -164dBm
                    {
                        // Sum the new data
                        p += power;
                       
                        count++;
                    }
                }

                if (count > 0)
                {
                    // Example: one pair (0.001, 0) gives p = 1e-6, and 10·log10(1e-6) + 10 = -60 +
                    // 10 = -50 dBm.
                    measuredPower = 10.0 * Math.Log10(p / count) + 10;
                }

            }

            return measuredPower;
        }

        /// <summary>
        /// Add an event handler to the FireComplete event.
        /// </summary>
        /// <param name="handler">A <see cref="CompleteEventHandler"/> to execute when the
        /// <see cref="RFIOSelfTestAlgorithm.FireComplete"/> event is
        /// fired.</param>
        /// <param name="guid">The <see cref="Guid"/> of the request. This is used to
        /// filter which objects get the event fired.</param>
        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            // Takes the same monitor that FireComplete and the removal paths use, so the table is
            // not modified while it is being enumerated.
            System.Threading.Monitor.Enter(this);

            if (m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }

            // Adding a handler that is already present changes nothing and keeps the Guid it was
            // first added with.
            if (!m_CompleteEventsHashtable.ContainsKey(handler))
            {
                m_CompleteEventsHashtable.Add(handler, guid);
                // Past 200 handlers only a critical trace is written; the handler is still kept.
                if (m_CompleteEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "RFIOSelfTestAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }
            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// Remove an event handler to the FireComplete event.
        /// </summary>
        /// <param name="handler">A <see cref="CompleteEventHandler"/> to remove from the
        /// list of events to call when the
        /// <see cref="RFIOSelfTestAlgorithm.FireComplete"/> event is
        /// fired.</param>
        /// <param name="guid">The <see cref="Guid"/> of the request. This is used to
        /// filter which objects get the event fired.</param>
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            System.Threading.Monitor.Enter(this);
            if (m_CompleteEventsHashtable != null)
            {
                // Removal is by handler alone; the guid argument is not consulted, and removing an
                // absent handler is a no-op for Hashtable.
                m_CompleteEventsHashtable.Remove(handler);
            }
            System.Threading.Monitor.Exit(this);
        }


        /// <summary>
        /// Fire the Complete event.
        /// </summary>
        /// <param name="sender">Typically <c><b>this</b></c>.</param>
        /// <param name="args">A <see cref="Agilent.Physics.CompleteEventArgs"/> containing the success/failure status.</param>
        public void FireComplete(Object sender, Object args)
        {
            // With no handler ever registered, it returns before taking the lock.
            if(m_CompleteEventsHashtable == null)
            {
                return;
            }
            System.Threading.Monitor.Enter(this);

            // Keys are copied into an ArrayList first so that removing a dead handler in the catch
            // does not invalidate the enumeration.
            IEnumerator keyEnum = m_CompleteEventsHashtable.Keys.GetEnumerator();
            ArrayList keys = new ArrayList();

            while (keyEnum.MoveNext())
            {
                keys.Add(keyEnum.Current);
            }
            keyEnum = keys.GetEnumerator();
            while (keyEnum.MoveNext())
            {
                CompleteEventHandler handler = null;
                try
                {
                    handler = (CompleteEventHandler)keyEnum.Current;
                    // The handler fires when filtering is off or when its registered Guid equals
                    // the current request's Guid. Remote proxies are invoked asynchronously with
                    // CompleteCallback, and local handlers are invoked synchronously.
                    Guid guid = (Guid)m_CompleteEventsHashtable[handler];
                    // If the event filter level is set to 0, there is no filtering and the event
                    // should be fired to all clients.
                    if ((this.EventFilterLevel == EventFilterLevel.None) || (guid == m_Inputs.Guid))
                    {
                        // Invoke the event handler.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            // Invoke the event handler asynchronously
                            handler.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), null);
                        }
                        else
                        {
                            // Invoke the event handler locally.
                            handler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("RFIOSelfTestAlgorithm.FireComplete()", ex);
                    // A handler is dropped only when the cast failed (handler is null) or a socket
                    // error occurred; other exceptions leave it registered.
                    if ((handler == null) || (ex is System.Net.Sockets.SocketException))
                    {
                        // If there is an exception then probably the client has died.  Often this
                        // exception only occurs until after the timeout period has expired.  The
                        // handler is removed from the hashtable.  There is no way of letting the
                        // client know.
                        PhysicsTrace.Trace(TraceEventType.Critical, "RFIOSelfTestAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(handler);
                    }
                }
            }
            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// Asynchronous Complete callback to print exception info.
        /// </summary>
        /// <param name="result">The result of the asynchronous call.</param>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler delegateInstance = null;
            try
            {
                // EndInvoke rethrows any exception raised by the asynchronous remote call, which
                // is how a disconnected client is detected here.
                AsyncResult ar = (AsyncResult)result;
                delegateInstance = (CompleteEventHandler)ar.AsyncDelegate;
                delegateInstance.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("RFIOSelfTestAlgorithm.CompleteCallback()", ex);
                if ((delegateInstance == null) || (ex is System.Net.Sockets.SocketException))
                {
                    // If there is an exception then probably the client has died.  Often this
                    // exception only occurs until after the timeout period has expired.  The
                    // handler is removed from the hashtable.  There is no way of letting the
                    // client know.
                    PhysicsTrace.Trace(TraceEventType.Critical, "RFIOSelfTestAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    // lock(this) uses the same monitor as the Monitor.Enter calls, so this removal
                    // cannot overlap with FireComplete or with adding or removing handlers.
                    lock (this)
                    {
                        m_CompleteEventsHashtable.Remove(delegateInstance);
                    }
                }
            }
        }
    }
}
