/*
 * Runs a front-end self test: the source and receiver hardware self tests run first, then a
 * loopback check. In the loopback check, CRFSPlay plays a stepped list of CW powers at one
 * frequency while a ListSequence capture on the receiver records each step. CapturePlayback reads
 * back the IQ samples, and ComputePower turns them into power levels that are checked against
 * limits. Execute combines every stage into one pass/fail flag in m_Outputs, which FireComplete
 * later delivers to the registered handlers. The RF path is locked around each capture, and the
 * lock handle in m_ResourceGuid is shared between AcquireResourceLock and the list sequence
 * request setup, so the lock must be acquired before that request is built.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Net.Sockets;

using Agilent.Physics;

using Agilent.Physics.Logging;
using Agilent.SAPhysics.ResourceLock;
using Agilent.SAPhysics.CRFSPlay;
using Agilent.SAPhysics.CapturePlayback;
using Agilent.SAPhysics.ListSequence;
using Agilent.SAPhysics.IQPairs;




using Agilent.SAPhysics.PowerRanging;

using Agilent.ObtPhysics;
using HADS;

namespace Agilent.SAPhysics.FECSelfTest
{
    

    /// <summary>
    /// Sub-algorithms are run in-process through InternalExecute with this algorithm's abort
    /// handler, so an abort requested during the test makes each stage report failure.
    /// </summary>
    public class FECSelfTestAlgorithm : PhysicsAlgorithm, IFECSelfTestEventsAlgorithm
    {




        /// <summary>
        /// Set on each Execute and read by FireComplete to filter handlers by guid, so Execute has
        /// to run before FireComplete.
        /// </summary>
        private FECSelfTestParameters m_Inputs;
        /// <summary>
        /// Result object filled in Execute's finally block and handed to the handlers by the
        /// parameterless FireComplete.
        /// </summary>
        private CompleteEventArgs m_Outputs;


        private CRFSPlayAlgorithm m_CRFSPlayAlgorithm;
        private IQPairsAlgorithm m_IQPairsAlgorithm;
        private ListSequenceAlgorithm m_ListSequenceAlgorithm;
        private CapturePlaybackAlgorithm m_CapturePlaybackAlgorithm;
        private ResourceLockAlgorithm m_ResourceLockAlgorithm;
        /// <summary>
        /// Writes headers, limit results and the final result string to a log. It is created once
        /// per algorithm, but its log file is closed at the end of every Execute.
        /// </summary>
        private FECSelfTestUtils m_FECSelfTestUtils;


        /// <summary>
        /// Offset in dB between the source output level and the level expected at the receiver
        /// input. SetupDefaultListSequenceRequest adds it to each source power to set the expected
        /// input power, and ListSequenceTest subtracts it from each reading before the limit check.
        /// </summary>
        private const double DeltaPowerInDb = -18;
        private ResourceManager m_ResourceManager;
        /// <summary>
        /// Handle of the RF path lock held during a capture, or Guid.Empty when no lock is held.
        /// AcquireResourceLock sets and clears it, and SetupDefaultListSequenceRequest copies it
        /// into the request.
        /// </summary>
        private Guid m_ResourceGuid;
        /// <summary>
        /// Maps each registered CompleteEventHandler to the guid it registered with. It is created
        /// lazily on first registration and is guarded by locking on this.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;

        private double[] srcPowerLimitArr = new double[] {
            -23.1, -17, -54.1,-47 
         };


        /// <summary>
        /// Builds the log helper from the hardware configuration group and the receiver serial
        /// number, then obtains the sub-algorithms used by the test from the server for internal
        /// use.
        /// </summary>
        public FECSelfTestAlgorithm(PhysicsServer server)
            : base(server)
        {

            m_ResourceManager = ResourceManager.Instance;

            m_FECSelfTestUtils = new FECSelfTestUtils
            (HardwareFactory.Instance.HardwareManager.HardwareConfigurationGroup,
            (HardwareFactory.Instance.HardwareManager.GetReceiver() as PimObject).SerialNumber);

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
        /// Returns true so the test runs exclusively, since it reconfigures both the source and the
        /// receiver hardware.
        /// </summary>
        public override bool ExclusiveExecution
        {
            get { return (true); }
        }

        /// <summary>
        /// Runs the three stages in order and ANDs their outcomes with the stage call on the left,
        /// so a failing stage does not stop later ones. Only an exception skips the remaining
        /// stages.
        /// </summary>
        public override void Execute(IPhysicsParameters parameters)
        {
            bool bResult = true;



            try
            {
                // A parameters object of another type leaves m_Inputs null.
                m_Inputs = parameters as FECSelfTestParameters;
                m_Outputs = new CompleteEventArgs();
                
                bResult = true;

                
                String modelNumber = HardwareFactory.Instance.HardwareManager.m_HWConstructInfo.InstrumentModelNumber;
                String identifierString = "";
                // The two listed model numbers get an identifier built from the model number; all
                // other instruments use the hardware configuration group instead.
                if (modelNumber == "M9420A" || modelNumber == "M9421A")
                {
                    identifierString = String.Format("FECSelfTest_{0}", modelNumber);
                    
                } else {
                    identifierString = String.Format("FECSelfTest_{0}", HardwareFactory.Instance.HardwareManager.HardwareConfigurationGroup);
                }
                

                
                bResult = (HardwareFactory.Instance.HardwareManager.GetSource() as IPimDiagAccess).RunSelfTest(identifierString, false) && bResult;


                bResult = (HardwareFactory.Instance.HardwareManager.GetReceiver() as IPimDiagAccess).RunSelfTest(identifierString, true) && bResult;





                // ListSequenceTest returns true on failure, hence the negation.
                bResult = !ListSequenceTest() && bResult;
                


                
                                
            }
            catch (Exception ex)
            {

                // Any exception from a stage is traced and turns the whole test into a failure.
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.UnhandledExceptionReportType, null, ex);
                bResult = false;

            }
            finally
            {
                // Runs even after an exception, so the result string is written, m_Outputs is
                // filled for FireComplete and the log file is closed.
                m_FECSelfTestUtils.WriteCurrentTestResultString();

                // m_Outputs stores a failure flag, the inverse of bResult.
                m_Outputs.SetIsTestFail(!bResult);
                m_Outputs.setInformation(RetrieveErrorInfo());
                m_FECSelfTestUtils.CloseLogFile();
                
            }

        }

        /// <summary>
        /// Delivers the outputs of the last Execute to the registered handlers.
        /// </summary>
        public override void FireComplete() 
        { 
            FireComplete(this, m_Outputs); 
        }

        /// <summary>
        /// For each frequency, the source is programmed with one step per power and the RF path is
        /// locked. The receiver then captures one acquisition per step, and each measured level
        /// plus 18 dB must lie within ±15 dB of its source power. Returns true when the test
        /// failed, either because a stage failed or because a limit check failed; a stage failure
        /// leaves the frequency loop through break.
        /// </summary>
        private bool ListSequenceTest()
        {

            bool result = true;
            bool testfailed = false;

            m_FECSelfTestUtils.WriteHeader("ListSequenceTest");




            PhysicsRequestFactory pReqFact = new PhysicsRequestFactory(m_server);



            CRFSPlayRequest srcRequest = (CRFSPlayRequest)pReqFact.ConstructRequest("CRFSPlay");
            ListSequenceRequest listSequenceRequest = (ListSequenceRequest)pReqFact.ConstructRequest("ListSequence");
            CapturePlaybackRequest capturePlaybackRequest = (CapturePlaybackRequest)pReqFact.ConstructRequest("CapturePlayback");
            ResourceLockRequest resourceLockRequest = (ResourceLockRequest)pReqFact.ConstructRequest("ResourceLock");

            // Three source powers in dBm, giving three source steps and three receiver
            // acquisitions at the single frequency of 2.45 GHz.
            double[] srcPowerArray = new double[] { -30, -40, -30 }; 
            double[] freqArr = new double[] { 2.45E9 };

            
            
            int stepsOfeachFreq = srcPowerArray.Length;


            for (int freqIndex = 0; freqIndex < freqArr.Length; freqIndex++)
            {
                double[] measuredPower;
                double curFreq = freqArr[freqIndex];
                int numOfSteps = srcPowerArray.Length;

                //Setup Source
                SetupSourcelistSequenceTestRequest(srcRequest, srcPowerArray, numOfSteps, curFreq);
                result = ExecuteCRFSPlayRequest(srcRequest);

                if (result == false)
                {
                    m_FECSelfTestUtils.WriteLine("ExecuteCRFSPlayRequest failed");
                    break;
                }

                //ResourceLock on if need
                result = AcquireResourceLock(resourceLockRequest, true);
                // If the RF path is already held, acquisition returns false and the loop ends with
                // nothing to release.
                if (result == false)
                {
                    m_FECSelfTestUtils.WriteLine("AcquireResourceLock failed");
                    break;
                }


                //Execute ListSequence
                SetupDefaultListSequenceRequest(listSequenceRequest, numOfSteps, curFreq, srcPowerArray);                
                // The list sequence request is built only after the lock is acquired, because it
                // copies m_ResourceGuid into its ResourceHandle.
                result = ExecuteListSequenceRequestAndAverageData(listSequenceRequest, capturePlaybackRequest, stepsOfeachFreq, 
                    out measuredPower);
                if (result == false)
                {
                    m_FECSelfTestUtils.WriteLine("ExecuteListSequenceRequestAndAverageData failed");
                    // Releases the lock before leaving the loop so the RF path is not left held.
                    AcquireResourceLock(resourceLockRequest, false);
                    break;
                }


                //Do FEC calculation
                double totalPowerLoss = DeltaPowerInDb;
                int index = 0;
                for (int i = 0; i < srcPowerArray.Length; i++)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Freq{0, -10} ", curFreq);
                    sb.AppendFormat("Pwr(dBm):{0, -5:0.0}", srcPowerArray[i]);
                    
                    // Worked example: a -30 dBm step read back as -47.5 gives -47.5 - (-18) =
                    // -29.5, which is checked against -45 to -15. A true return from CheckLimit
                    // marks the test failed, and the remaining steps are still checked.
                    testfailed |= m_FECSelfTestUtils.CheckLimit(sb.ToString(), measuredPower[index] - 
                        totalPowerLoss, srcPowerArray[i] - 15, srcPowerArray[i] + 15);
                    index++;
                }


                // Released after each frequency so the next iteration can acquire the path again.
                AcquireResourceLock(resourceLockRequest, false);

            }

            // Non-short-circuit OR; true means either a stage or a limit check failed.
            return !result | testfailed;


        }


        /// <summary>
        /// Runs the list sequence, then reads back each acquisition's IQ data and stores its power
        /// in measuredPower, in acquisition order. Returns false if the list sequence gives no
        /// outputs, on ADC over-range or any other exception, or when an abort is requested;
        /// entries not reached keep their default of 0.
        /// </summary>
        private bool ExecuteListSequenceRequestAndAverageData(
            ListSequenceRequest aListSequenceRequest,
            CapturePlaybackRequest aCapturePlaybackRequest,
            int stepNumber, out double[] measuredPower)
        {
            bool result = true;

            measuredPower = new double[stepNumber];


            try
            {
                Agilent.SAPhysics.ListSequence.CompleteEventArgs listSequenceOutputs = 
                    m_ListSequenceAlgorithm.InternalExecute(aListSequenceRequest.PhysicsParameters,
                                            m_currentAbortHandler, true) as Agilent.SAPhysics.ListSequence.CompleteEventArgs;

                if (listSequenceOutputs == null)
                {
                    result = false;

                }
                else
                {
                    // Throwing sends the over-range case to the catch below, which reports
                    // failure.
                    if (listSequenceOutputs.ADCOverRange)
                    {
                        throw new System.Exception("ADC over range!");
                    }

                    // Copies the sample interval and IF bandwidth actually used back into the
                    // request, replacing the values requested during setup.
                    for (Int32 i = 0; i < listSequenceOutputs.Acquisitions.Length; i++)
                    {
                        aListSequenceRequest.ListSequenceAcquisitionInfo[i].SampleTime = 
                            listSequenceOutputs.Acquisitions[i].SampleInterval;
                        aListSequenceRequest.ListSequenceAcquisitionInfo[i].IFBW = 
                            listSequenceOutputs.Acquisitions[i].ActualIFBW;
                    }


                    //Execute CapturePlayback
                    for (Int32 acqIndex = 0; acqIndex < listSequenceOutputs.Acquisitions.Length; acqIndex++)
                    {
                        // Each capture is read by the AcquisitionId generated for it during setup,
                        // under the same resource handle as the list sequence.
                        aCapturePlaybackRequest.CaptureID = 
                            aListSequenceRequest.ListSequenceAcquisitionInfo[acqIndex].AcquisitionId;
                        aCapturePlaybackRequest.ResourceHandle = aListSequenceRequest.ResourceHandle;
                        aCapturePlaybackRequest.Channel = 1;
                        aCapturePlaybackRequest.Operation = OperationEnum.Read;
                        aCapturePlaybackRequest.Offset = 0;
                        // Reads the whole acquisition from offset 0 on channel 1 as doubles.
                        aCapturePlaybackRequest.Length = listSequenceOutputs.Acquisitions[acqIndex].AcquisitionPoints;
                        aCapturePlaybackRequest.DataFormat = DataFormatEnum.Double;

                        Agilent.SAPhysics.CapturePlayback.CompleteEventArgs capturePlaybackOutputs = m_CapturePlaybackAlgorithm.InternalExecute(
                            aCapturePlaybackRequest.PhysicsParameters, m_currentAbortHandler, true) as
                            Agilent.SAPhysics.CapturePlayback.CompleteEventArgs;


                        //Calculate power
                        measuredPower[acqIndex] = -174.0;

                        if (aCapturePlaybackRequest.Operation == OperationEnum.Read)
                        {
                            measuredPower[acqIndex] =
                                ComputePower(capturePlaybackOutputs.Data,
                                (Int32)capturePlaybackOutputs.DataLength);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                //Trap out any exception
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.UnhandledExceptionReportType, null, ex);
                result = false;

            }


            // An abort overrides a successful run, even when every capture completed.
            if (m_currentAbortHandler.abortRequested())
            {
                result = false;
            }




            return result;
        }




        /// <summary>
        /// Fills the request with one time-domain acquisition per step, all at freq, each expecting
        /// srcPowerArr[i] + DeltaPowerInDb at the input; for example, a -30 dBm source step gives
        /// an expected -48 dBm. srcPowerArr must hold at least stepsAtEachFreq entries.
        /// </summary>
        private void SetupDefaultListSequenceRequest(
            ListSequenceRequest aListSequenceRequest, int stepsAtEachFreq, double freq, double[] srcPowerArr) 
        {

            aListSequenceRequest.NumAcquisitions = stepsAtEachFreq;
            aListSequenceRequest.ListSequenceAcquisitionInfo = new ListSequenceAcquisitionInfo[aListSequenceRequest.NumAcquisitions];
            int index = 0;
            for (int i = 0; i < stepsAtEachFreq; i++)
            {
                aListSequenceRequest.ListSequenceAcquisitionInfo[index] = new ListSequenceAcquisitionInfo();
                ModularFrontEndSetup modularFrontEndSetup = new ModularFrontEndSetup();


                modularFrontEndSetup.SetFrequency(freq);
                modularFrontEndSetup.SetInputPower(srcPowerArr[i] + DeltaPowerInDb);
                modularFrontEndSetup.SetMixerLevelOffset(0.0);
                modularFrontEndSetup.SetPeakToAveragePowerRatio(0.0);
                modularFrontEndSetup.SetRangingMode(PowerRangingMode.ExpandedDynamicRange);
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].FrontEndSetup = modularFrontEndSetup;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].CenterFrequency = freq;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].AcquisitionTime = 0.1;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].AcquisitionRecovery = 1e-3;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].AutoFeGain = 0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].IFBW = 1e6;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].NumPowerAccumulations = 1;
                // A fresh id on every call; ExecuteListSequenceRequestAndAverageData uses it as
                // the capture id when reading the data back.
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].AcquisitionId = Guid.NewGuid();
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].ChannelFilterShape = 
                    ChannelFilterShapeEnum.Flat;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].CaptureType = CaptureType.Time;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].ElecAttBypass = true;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].ElecAttenuation = 0.0;
                // Requested sample interval; it is overwritten with the actual interval after
                // execution.
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].SampleTime = 0.8e-6;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].TriggerDelay = 0.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].TriggerHoldoff = 0.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].TriggerLevel = -20;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].TriggerGlitchMaskHigh = 0.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].TriggerGlitchMaskLow = 0.0;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].TriggerSlope = TriggerSlope.Positive;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].TriggerTimeout = 0.0;

                // One accumulation window per acquisition: a 1 ms delay, then 10 ms of
                // accumulation.
                PowerAccumulationInfo[] paInfos = new PowerAccumulationInfo[aListSequenceRequest.ListSequenceAcquisitionInfo[index].NumPowerAccumulations];
                for (int k = 0; k < aListSequenceRequest.ListSequenceAcquisitionInfo[index].NumPowerAccumulations; k++)
                {
                    paInfos[k] = new PowerAccumulationInfo();
                    paInfos[k].PowerAccDelay = 0.001;
                    paInfos[k].PowerAccTime = 0.01;
                    // Number of samples in the window. When it is not a multiple of 4, it is
                    // rounded up to the next multiple and the window time is recomputed to match;
                    // for example, 12501 + 4 = 12505, masked to 12504. Adding 4 and clearing the
                    // two low bits always lands on the next multiple above the count, since the
                    // count was not already a multiple.
                    UInt64 dataLen = (UInt64)(paInfos[k].PowerAccTime / aListSequenceRequest.ListSequenceAcquisitionInfo[index].SampleTime);
                    if ((dataLen % 4) != 0)
                    {
                        dataLen += 4;
                        dataLen &= 0xfffffffffffffffc;
                        paInfos[k].PowerAccTime = dataLen * aListSequenceRequest.ListSequenceAcquisitionInfo[index].SampleTime;
                    }
                }

                aListSequenceRequest.ListSequenceAcquisitionInfo[index].PowerAccumulationInfo = paInfos; //Power accumulated for 10msec in each sample (1/10mSec)
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].PreAmpMode = PreAmpMode.Auto;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].TriggerSource = TriggerSource.ImmediateMode;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].Trigger1Output = TriggerOutType.PositiveTTL;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].SourceOutput = CRFSourceRFIO.RFIO1;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].SignalInput = SignalInput.RFIn;
                aListSequenceRequest.ListSequenceAcquisitionInfo[index].InternalTriggerOutput = true;

                index++;
            }

            aListSequenceRequest.DataMarshallingObject.ClearBuffers();
            // This is the live lock handle only because AcquireResourceLock runs before this
            // setup; otherwise it would be Guid.Empty.
            aListSequenceRequest.ResourceHandle = m_ResourceGuid;
            aListSequenceRequest.DCCoupled = false;
            aListSequenceRequest.FrequencyReferenceSource = FrequencyReferenceType.InternalFrontPanel;
            aListSequenceRequest.IFType = IFTypes.I_Q;
            aListSequenceRequest.IFWideMax = false;
            aListSequenceRequest.MechanicalAttenuatorBypass = false;
            aListSequenceRequest.MechAttenuation = 10;
            aListSequenceRequest.PreFilterEnable = Agilent.SAPhysics.IQPairs.PreFilterEnable.Auto;
            aListSequenceRequest.SignalInput = SignalInput.RFIn;
            aListSequenceRequest.UseExternalSwitchBox = false;
            aListSequenceRequest.UsePreselector = false;
            aListSequenceRequest.AutoFeGainMode = true;

        }



        /// <summary>
        /// With acquire true, returns false if the RF path already has a handle; otherwise it
        /// acquires the path, stores the handle in m_ResourceGuid and returns true whatever handle
        /// comes back. With acquire false, it releases the stored handle, returns the
        /// ResourceManager's result and clears m_ResourceGuid; with no handle held it does nothing
        /// and returns true.
        /// </summary>
        private bool AcquireResourceLock(ResourceLockRequest aResourceLockRequest, bool acquire)
        {
            bool result = true;
            if (acquire)
            {
                List<ResourcesToAcquireEnum> resourcesToAcquire;


                resourcesToAcquire = new List<ResourcesToAcquireEnum>() { ResourcesToAcquireEnum.RFPath };


                Guid guid = Guid.NewGuid();
                m_ResourceGuid = m_ResourceManager.GetHandleFromResource(ResourcesToAcquireEnum.RFPath);
                // The existing holder's handle is not kept, so a later release cannot free another
                // holder's lock.
                if (m_ResourceGuid != Guid.Empty)
                {
                    m_ResourceGuid = Guid.Empty;
                    return false;
                }
                Hashtable args = new Hashtable();
                args.Add(args, guid);
                m_ResourceGuid = m_ResourceManager.AcquireResource(resourcesToAcquire, args, guid);



            }
            else
            {
                if (m_ResourceGuid != Guid.Empty)
                {
                    List<Guid> handleList = new List<Guid>();
                    handleList.Add(m_ResourceGuid);
                    result = m_ResourceManager.ReleaseResource(handleList);
                    // Cleared even when the release reports failure.
                    m_ResourceGuid = Guid.Empty;
                }
            }

            return result;
        }


        /// <summary>
        /// Builds a default ARB request with stepsOfeachFreq steps, then gives each step its
        /// amplitude from amplitudeList, the frequency freq, single-shot playback on RFIO1 and an
        /// external in-band trigger. amplitudeList needs at least stepsOfeachFreq values. Always
        /// returns true.
        /// </summary>
        private bool SetupSourcelistSequenceTestRequest(CRFSPlayRequest aCRFSPlayRequest, double[] amplitudeList,
        int stepsOfeachFreq, double freq)
        {

            SetupDefaultSourceRequest(aCRFSPlayRequest, stepsOfeachFreq);

            int index = 0;
            for (int i = 0; i < stepsOfeachFreq; i++)
            {
                aCRFSPlayRequest.RFPath = CRFSourceRFIO.RFIO1;
                aCRFSPlayRequest.TimeStepData[index].TriggerSource = CRFSTriggerSource.ExternalInbandTrig;
                aCRFSPlayRequest.TimeStepData[index].Amplitude = amplitudeList[i];
                aCRFSPlayRequest.TimeStepData[index].Frequency = freq;
                aCRFSPlayRequest.TimeStepData[index].PlaybackMode = CRFSPlaybackMode.SingleShot;
                aCRFSPlayRequest.TimeStepData[index].RFPath = CRFSourceRFIO.RFIO1;

                index++;
            }




            return true;
        }


        /// <summary>
        /// Resets the top-level CRFSPlay settings and replaces TimeStepData with a new list of
        /// default steps; the ResourceHandle is left empty.
        /// </summary>
        private void SetupDefaultSourceRequest(CRFSPlayRequest aCRFSPlayRequest, int numOfSteps)
        {

            List<Agilent.SAPhysics.CRFSPlay.TimeStepData> timeStepDataList = new List<Agilent.SAPhysics.CRFSPlay.TimeStepData>();
            


            aCRFSPlayRequest.OperatingMode = CRFSOperatingMode.ARB;
            aCRFSPlayRequest.ALCOpenLoop = false;
            aCRFSPlayRequest.ResourceHandle = Guid.Empty;
            aCRFSPlayRequest.RFPath = CRFSourceRFIO.RFIO1;
            aCRFSPlayRequest.TimeStepData = timeStepDataList;
            aCRFSPlayRequest.TriggerInSlope = TriggerSlope.Positive;
            aCRFSPlayRequest.TriggerOutPolarity = TriggerOutPolarity.Positive;
            aCRFSPlayRequest.UseExternalSwitchBox = false;
            aCRFSPlayRequest.OutputAtten = 0;


            


            SetupDefaultSourceSteps(timeStepDataList, numOfSteps);
        }

        /// <summary>
        /// Builds one default CW step (amplitude -10, 1 GHz, immediate trigger) and adds stepNumber
        /// - 1 clones of it. The list therefore holds at least one step even when stepNumber is 0
        /// or less.
        /// </summary>
        private void SetupDefaultSourceSteps(List<Agilent.SAPhysics.CRFSPlay.TimeStepData> timeStepDataList, int stepNumber)
        {

            Agilent.SAPhysics.CRFSPlay.TimeStepData timeStepData = new 
                Agilent.SAPhysics.CRFSPlay.TimeStepData();


            timeStepData.Amplitude = -10.0;
            timeStepData.Deviation = 0.0;
            timeStepData.Duration = 0;
            timeStepData.Frequency = 1E9;
            timeStepData.FrequencyOffset = 0.0;
            timeStepData.ID = "";
            timeStepData.MarkerPolarity = 0;
            timeStepData.ModulationDepth = 0.0;
            timeStepData.ModulationRate = 0.0;
            timeStepData.ModulationType = CRFSModulationType.CW;
            timeStepData.PlaybackMode = CRFSPlaybackMode.SingleShot;
            timeStepData.PlayCount = 1;
            timeStepData.PulseRouting = 0;
            timeStepData.RFBlankDuringTransition = false;
            timeStepData.RFOutputOn = true;
            timeStepData.RFPath = CRFSourceRFIO.RFIO1;
            timeStepData.RMS = 0.0;
            timeStepData.RuntimeScaling = 100;
            timeStepData.SampleRate = 10000000;
            timeStepData.TriggerSource = CRFSTriggerSource.Immediate;
            timeStepData.TriggerOutSelection = CRFSTriggerOutSelection.StepStarted;
            timeStepData.UserDefinedDataMarkRouting = 0;            
            timeStepData.WaveformType = CRFSWaveformType.IQ;
            timeStepData.ExternalTxOutOn = new bool[8];
            timeStepData.ExternalTxAmpCorrection = new double[8];
            timeStepData.ExternalTxOutOn[0] = false;

            timeStepDataList.Add(timeStepData);

            for (int i = 1; i < stepNumber; i++)
            {
                Agilent.SAPhysics.CRFSPlay.TimeStepData tempStepData = new Agilent.SAPhysics.CRFSPlay.TimeStepData();
                tempStepData = (Agilent.SAPhysics.CRFSPlay.TimeStepData)timeStepData.Clone();
                timeStepData.ID = "";
                timeStepDataList.Add(tempStepData);

            }
        }


        /// <summary>
        /// Programs and runs the source through CRFSPlay, returning false on any exception or when
        /// an abort is requested. The playback outputs are not examined.
        /// </summary>
        private bool ExecuteCRFSPlayRequest(CRFSPlayRequest request)
        {
            bool result = true;
            try
            {                
                m_CRFSPlayAlgorithm.InternalExecute(request.PhysicsParameters, m_currentAbortHandler, true);

            }
            catch (System.Exception ex)
            {
                //Trap out any exception
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.UnhandledExceptionReportType, null, ex);
                result = false;

            }

            if (m_currentAbortHandler.abortRequested())
            {
                result = false;
            }




            return result;
        }


        /// <summary>
        /// Treats iqData as interleaved I,Q pairs and averages I²+Q² over the first numPoints
        /// pairs, skipping pairs below 3.98e-19, then returns 10·log10(mean) + 10. Example: every
        /// pair with I=0.1 and Q=0 gives a mean of 0.01, so the result is -20 + 10 = -10. Returns
        /// -174.0 for null or empty data or when no pair passes the threshold; iqData must hold at
        /// least 2 × numPoints values.
        /// </summary>
        public static double ComputePower(double[] iqData, int numPoints)
        {
            double avgPower = -174.0;

            if (iqData == null || iqData.Length == 0)
                return avgPower;

            int numSignificantPoints = 0;
            double acc = 0;

            for (int i = 0; i < numPoints; i++)
            {
                double i1 = iqData[i * 2];
                double q1 = iqData[i * 2 + 1];
                double power = i1 * i1 + q1 * q1;
                //Ignore the points with very small power, those are just calibration noise.
                if (power >= 3.98e-19)
                {
                    acc += i1 * i1 + q1 * q1;
                    ++numSignificantPoints;
                }
            }
            if (numSignificantPoints > 0)
                avgPower = 10.0 * Math.Log10(acc / numSignificantPoints) + 10.0;
            return avgPower;
        }


        /// <summary>
        /// Registers the handler with its guid under a lock on this; a handler already present
        /// keeps its original guid. Passing 200 entries only traces a warning, and the registration
        /// still happens.
        /// </summary>
        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);

            try
            {

                if (m_CompleteEventsHashtable == null)
                {
                    m_CompleteEventsHashtable = new Hashtable();
                }


                if (m_CompleteEventsHashtable.ContainsKey(handler) == false)
                {
                    m_CompleteEventsHashtable.Add(handler, guid);
                    if (m_CompleteEventsHashtable.Count > 200)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical,
                           "FECSelfTestAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Unregisters by handler; the guid argument is not used, and an unknown handler is
        /// ignored.
        /// </summary>
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);

            try
            {
                if (m_CompleteEventsHashtable != null)
                {
                    m_CompleteEventsHashtable.Remove(handler);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Handlers are copied into a list first so entries can be removed from the hashtable while
        /// iterating. A handler is called when the filter level is game level or its guid equals
        /// the guid in the last Execute's parameters. Remote proxies are invoked asynchronously
        /// with CompleteCallback to finish the call, while local handlers run synchronously with
        /// the lock held.
        /// </summary>
        public void FireComplete(object sender, object args)
        {
            // Returns without locking when nothing has ever registered.
            if (m_CompleteEventsHashtable == null)
                return;

            Monitor.Enter(this);

            try
            {
                IEnumerator eventsEnumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();


                ArrayList removeEvents = new ArrayList();
                while (eventsEnumerator.MoveNext())
                {
                    removeEvents.Add(eventsEnumerator.Current);
                }

                eventsEnumerator = removeEvents.GetEnumerator();
                while (eventsEnumerator.MoveNext())
                {
                    CompleteEventHandler _event = null;
                    try
                    {
                        _event = (CompleteEventHandler)eventsEnumerator.Current;

                        Guid curGuid = (Guid)m_CompleteEventsHashtable[_event];

                        //Either the event filter level is 'Game', or the Game guids must match
                        if ((EventFilterLevel == EventFilterLevel.GameLevel) || (curGuid == m_Inputs.Guid))
                        {

                            if (RemotingServices.IsTransparentProxy(_event.Target))
                            {
                                _event.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), null);
                            }
                            else
                            {
                                _event.Invoke(this, args);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        PhysicsTrace.TraceException("FECSelfTestAlgorithm.FireComplete()", e);
                        // Only a socket failure or a failed cast drops the handler; other
                        // exceptions leave it registered.
                        if ((_event == null) || (e is SocketException))
                        {
                            PhysicsTrace.Trace(TraceEventType.Critical, "FECSelfTestAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                            m_CompleteEventsHashtable.Remove(_event);
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Finishes an asynchronous remote call: EndInvoke rethrows any exception from the remote
        /// handler, and a socket failure removes that handler under the same lock used elsewhere.
        /// </summary>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler _event = null;
            try
            {
                AsyncResult asyncRes = (AsyncResult)result;
                _event = (CompleteEventHandler)asyncRes.AsyncDelegate;
                _event.EndInvoke(asyncRes);
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException("FECSelfTestAlgorithm.CompleteCallback()", e);
                if ((_event == null) || (e is SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "FECSelfTestAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_CompleteEventsHashtable.Remove(_event);
                }
            }
        }
    }
}
