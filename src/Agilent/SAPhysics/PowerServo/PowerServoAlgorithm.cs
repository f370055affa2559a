using System;
using System.Diagnostics;
using System.Collections;
using System.Linq;
using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics;
using System.Threading;
using Agilent.SAPhysics.PowerRanging;

/*****************************************************************************
 * This module is a subclass of algorithm and implements a PowerServo algorithm.
 *
 * PowerServoAlgorithm - This class defines a PowerServo algorithm that serves as
 * the facility which IPhysicsAlgorithm clients may use to communicate with the
 * SignalSourceAnalyzer hardware. It combines functionality of Source and Receiver
 * and configure these two units to work together. It enables users to selectively
 * perform different measurements includes power servo, ACPR, spectrum, I/Q, etc.
 *
 * Methods:
 * PowerServoAlgorithm(...) - A constructor
 *
 * FireComplete(...) - The maintenance for delegate variable and the subscribers.
 *
 * Abort(...) - This method will abort the IPhysicsParameters passed into it,
 * specifically the PowerServo.
 * 
 * Execute(...) - This method calls SourceSettingOnly, ArbOperation etc.
 *
 * SourceSettingOnly(...) - This method configures Source only.
 * 
 * ArbOperation(...) - This method configures Source for ARB operation.
 * 
 * SourceSetTestFreq(...) - This method configures Source's test frequency.
 *
 * RunPATestSequence(...) - This method setups vsa and vsg and controls acquisition, and fires waitforTrigger event.
 * 
 * Peer2Peer(...) - This method configures Source and Receiver for Peer to Peer operation.
 *
 * ClearPreviousAlgorithmAndAcqInfo(...) - This static method can be called 
 * by the PhysicsServer to clear the cached information about the 
 * last PowerServo algorithm executed and the acquisition info used for this operation.
 * 
 * CheckInputs(...) - This method verifies input settings and throw approperate exception.
 * 
 * ArmTrigger(...) - This method arms the trigger system.
 * 
 * ReadPower(...) - read a power value from the spectrum analyzer.
 * 
 * ReadMagnitudeData(...) - read power units from the spectrum analyzer.
 * 
 * ReadPowerSpectrum(...) - read power Spectrum from the spectrum analyzer.
 * 
 * SetupVsg(...) - This method configures Source for operation.
 * 
 * SetupVsa(...) - This method configures Receiver for operation.
 * 
 * GetIqData(...) - This method gets IQ data from Receiver.
 * 
 * ServoInputPower(...) - This method adjust Source output power to match the channel power of VSA to target value.
 *
 * SetupFFTAcquisition(...) - This method setup Receiver for FFT acquisition.
 *
 * SetupPowerAcquisition(...) - This method setup Receiver for power acquisition.
 *
 * SetupIQAcquisition(...) - This method setup Receiver for IQ acquisition.
 * 
 * SetupSpectrumAcquisition(...) - This method setup Receiver for spectrum acquisition.
 * 
 * ConfigureDefaultAcquisition(...) - This method setup Receiver for separate acquisition.
 *
 * SetupNoiseSourceControl(...) - This method setup noise source control.
 * 
 * CompareVsgTrigOut(..) - This method is used for comparing VsgTrigOut two instance.
 * 
 * RunNoiseFigure(...) - This method runs noise figure.
 *
 * MeasAcpr(...) - This method measures ACPR and ACLR using spectral and FFT transform.
 *
 * MeasPwrHarms(...) - This method measures power of sepcific harmonics using power acquisition.
 *
 * MeasSpecHarms(...) - This method measures power of sepcific harmonics using specuum acquisition.
 *
 * MeasFftHarms(...) - This method measures power of sepcific harmonics using FFT acquisition.
 *
 * MeasPout(...) - This method measures power using power acquisition.
 *
 * MeasurePowerSpectrum(...) - This method measures power spectrum.
 *
 * NFMeasPout(...) - This method sets up power acquisition and VSA for NF and measures power.
 *
 * MeasurePowerByHwFft(...) - This method measures power using FFT acquisition.
 *
 * LockedPreviewSettings(...) - This method is to preview the settings it will use in a peek way without
 * actually configuring the instruments.
 * *******************************************************************************/

namespace Agilent.SAPhysics.PowerServo
{
    /// <summary>
    /// This class defines a PowerServo algorithm that serves as
    /// the facility which IPhysicsAlgorithm clients may use to communicate with the
    /// SignalSourceAnalyzer hardware. It combines functionality of Source and Receiver
    /// and configure these two units to work together. It enables users to selectively
    /// perform different measurements includes power servo, ACPR, spectrum, I/Q, etc.
    /// </summary>
    public class PowerServoAlgorithm : PhysicsBaseMeasurementAlgorithm, IPowerServoEventsAlgorithm
    {
        /// <summary>
        /// used to save the source.
        /// </summary>
        protected Agilent.ObtPhysics.IPimSource m_Source;

        private PowerServoParameters m_Inputs = new PowerServoParameters();

        private readonly Stopwatch m_Sw1 = new Stopwatch();
        private readonly double m_SwFreq = Stopwatch.Frequency;

        private CompleteEventArgs m_Outputs;

        private double m_Pout_ChannelPower;
        protected double[] IQData;
        protected double[] RawFftData;
        private readonly HADS.SigGen.PhysicsPeerToPeerVectorModulatorArgs VsgVectorModulatorargs = new HADS.SigGen.PhysicsPeerToPeerVectorModulatorArgs();
        private readonly HADS.SigGen.PhysicsPeerToPeerDigitizerArgs VsaDigitizerargs = new HADS.SigGen.PhysicsPeerToPeerDigitizerArgs();

        // Events delegate
        private HADS.SigAcq.FireWaitForTriggerDelegate m_FireWaitForTriggerDelegate;
        private HADS.SigAcq.FireTriggerDelegate m_FireTriggerDelegate;
        private HADS.SigAcq.FireWaitingToArmTriggerDelegate m_FireWaitingToArmTriggerDelegate;

        //New variables added to identify settings changed between each successive Execute()
        /// <summary>
        /// tracks changes in Receiver.VIsaSetup settings between successive Execute() calls
        /// </summary>
        protected static HADS.SigAcq.VsaSetup m_PreviousVsaSettings = null;
        /// <summary>
        /// Static, so shared by every instance. It is trusted only when
        /// PhysicsAlgorithm.m_PreviousAlgorithm is this instance.
        /// </summary>
        protected static HADS.SigAcq.ReceiverTriggerInSetting m_PreviousVsaTrigIn = null;
        /// <summary>
        /// tracks changes in Source.PATestVsgSetup and SourceTriggerOut settings between successive Execute() calls
        /// </summary>
        protected static HADS.SigGen.PATestVsgSetup m_PreviousVsgSettings = null;
        /// <summary>
        /// Compared element by element with CompareVsgTrigOut.
        /// </summary>
        protected static HADS.SigGen.SigGenTriggerOutSetup[] m_PreviousVsgTrigOut = null;
        /// <summary>
        /// caches Receiver.AcquisitionInfo settings to provide access from SetupVsg() used to compute padding for IM3
        /// </summary>
        protected static AcquisitionInfo mLastAcqInfo = null;
        /// <summary>
        /// Flag to identify if optimization should be applied during power measurement
        /// </summary>
        protected static bool mApplyOptimization = false;

        /// <summary>
        /// Used by delegates.
        /// </summary>
        private int m_queue;

        /// <summary>
        /// Contains the hashtable of IPowerServoEventsAlgorithm.CompleteEventHandler.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;

        /// <summary>
        /// Contains the hashtable of IPowerServoEventsAlgorithm.WaitForTriggerEventHandler.
        /// </summary>
        private Hashtable m_WaitForTriggerEventsHashtable;

        /// <summary>
        /// Contains the hashtable of IPowerServoEventsAlgorithm.TriggeredEvent.
        /// </summary>
        private Hashtable m_TriggeredEventsHashtable;

        /// <summary>
        /// Contains the hashtable of IPowerServoEventsAlgorithm.WaitingToArmTriggerEvent.
        /// </summary>
        private Hashtable m_WaitingToArmTriggerEventsHashtable;

        public PowerServoAlgorithm(PhysicsServer server, int queue)
            : base(server)
        {
            m_queue = queue;
            // The source is fetched once per instance and used for every operation mode.
            m_Source = m_HardwareManager.GetSource();
            // The delegates are created once and handed to the receiver by
            // SetupTriggerEventDelegates, so connecting and disconnecting always use the same
            // instances.
            m_FireWaitForTriggerDelegate = new HADS.SigAcq.FireWaitForTriggerDelegate(FireWaitForTrigger);
            m_FireTriggerDelegate = new HADS.SigAcq.FireTriggerDelegate(FireTriggered);
            m_FireWaitingToArmTriggerDelegate = new HADS.SigAcq.FireWaitingToArmTriggerDelegate(FireWaitingToArmTrigger);
            m_waitForTriggerHandler = new WaitForTriggerEventHandler(OnWaitingForTrigger);
        }

        protected bool SimulatedHardware
        {
            get
            {
                bool isSimulatedHardware = false;
                // Without a receiver the hardware counts as real.
                if(m_Receiver != null)
                {
                    isSimulatedHardware = m_Receiver.IsSimulation;
                }
                return isSimulatedHardware;
            }
        }

        public override System.Collections.Generic.IList<Int32> GetQueueIdSet()
        {
            // Only queue 1 reports a queue set. Every other queue number returns null.
            if (m_queue == 1)
            {
                int[] arr = new[]{
                 (int)PhysicsQueues.PowerServoQueue,//1
                 };
                return arr;
            }
            return null;

        }


        /// <summary>
        /// This method is a implementation of GetQueueID which is inherited from
        /// PhysicsAlgorithm.
        /// </summary>
        /// <param name="parameters">A pointer to the physics parameters.</param>
        public override int GetQueueID(IPhysicsParameters parameters)
        {
            return m_queue;
        }

        /// <summary>
        /// This method is a generalization method which could
        /// call the detailed methods. Such method can be called by
        /// physics server.
        /// </summary>
        public override void Execute(IPhysicsParameters parameters)
        {
            Stopwatch timer = new Stopwatch();

            timer.Reset();
            timer.Start();


            // Copy the input parameters into a local member variable
            // so that any subsequent calculations that need the parameters
            // can refer to them
            m_Inputs = parameters as PowerServoParameters;

            // A fresh result object is created per Execute, and FireComplete sends this instance.
            m_Outputs = new CompleteEventArgs();

            // check if PS1 is installed
            if (!m_Receiver.HwOptionIsAvailable("PS1"))
            {
                // The PS1 option is required for every operation mode, including USB, SetValue and
                // GetValue. Without it only error information is returned.
                const string errMsg = "HW option PS1 is not installed!";
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.Error, null, errMsg);
                m_Outputs.setInformation(RetrieveErrorInfo());
                return;
            }

            switch (m_Inputs.OperationMode)
            {
                case OperationMode.ArbOperations:
                    ArbOperation();
                    break;
                case OperationMode.RunPATestSequence:
                    RunPATestSequence();
                    break;
                case OperationMode.PacketLicense:
                    RunPacketLicense();
                    break;
                case OperationMode.Peer2Peer:
                    RunPeer2Peer();
                    break;
                case OperationMode.UsbDevs:
                    switch (m_Inputs.UsbAction)
                    {
                        case UsbActionStatus.GetDevsName:
                            string[] devsName = HADS.UsbDeviceManager.Instance.GetUsbDeviceNames();
                            m_Outputs.SetUsbDevsName(devsName);
                            break;
                        case UsbActionStatus.Connect:
                            {
                                // The device is looked up before connecting and powered on only
                                // after the connect call returns.
                                HADS.USBNoiseSourceControl device = HADS.UsbDeviceManager.Instance.GetUsbDevice<HADS.USBNoiseSourceControl>(m_Inputs.UsbConnecttDevs);
                                string connectStatus = HADS.UsbDeviceManager.Instance.ConnectDevice<HADS.USBNoiseSourceControl>(m_Inputs.UsbConnecttDevs);
                                device.PowerOn = true;
                                m_Outputs.SetConnectStatus(connectStatus);
                                break;
                            }
                        case UsbActionStatus.DisConnect:
                            {
                                // The device is powered off before it is disconnected.
                                var device = HADS.UsbDeviceManager.Instance.GetUsbDevice<HADS.USBNoiseSourceControl>(m_Inputs.UsbDisConnectDevs);
                                device.PowerOn = false;
                                string disConnectStatus = HADS.UsbDeviceManager.Instance.DisConnectDevice<HADS.USBNoiseSourceControl>(m_Inputs.UsbDisConnectDevs);
                                m_Outputs.SetDisConnectStatus(disConnectStatus);
                                break;
                            }
                    }
                    break;
                case OperationMode.SourceSettingOnly:
                    RunSourceSettingOnly();
                    break;

                case OperationMode.SetValue:
                    SetValue(m_Inputs.SetGetValueKey, m_Inputs.SetValue);
                    break;

                case OperationMode.GetValue:
                    m_Outputs.SetGetValue(GetValue(m_Inputs.SetGetValueKey));
                    break;
            }

            // This is the total Execute time in milliseconds, and it replaces the servo-only time
            // written by ServoInputPower. Example: 2,500,000 ticks at a Frequency of 10,000,000
            // give 250 ms.
            m_Outputs.SetTime_PowerServo(timer.ElapsedTicks / m_SwFreq * 1000);
        }

        /// <summary>
        /// This method is a generalization method which could
        /// abort the specific IPhysicsParameters.
        /// </summary>
        /// <param name="parameters">A pointer to the physics parameters.</param>
        public override void Abort(IPhysicsParameters parameters)
        {
            try
            {
                // Any exception from the server is discarded so that FireAbort still runs.
                m_server.AbortParameter(parameters);
            }

            catch
            {

            }
            finally
            {
                // Subscribers get the abort event whenever parameters are non-null, even when the
                // server abort failed.
                if (parameters != null)
                {
                    this.FireAbort(parameters);
                }
            }
        }



        /// <summary>
        /// This method configures Source for ARB operation.
        /// </summary>
        private void ArbOperation()
        {
            try
            {
                // ActionMethod is tested as flags, but only the first matching branch in this
                // order runs. LoadArb together with PlayArb, for example, only loads.
                if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.LoadArb))
                {
                    switch (m_Inputs.LoadWaveformType)
                    {
                        case LoadArbEnum.File:
                            // A backslash is always appended to WaveformFilePath before loading.
                            m_Source.LoadVsgWaveform(m_Inputs.WaveformReferenceName, m_Inputs.WaveformFilePath + @"\", m_Inputs.WaveformId);
                            // The name fallback is applied after loading, so the ArbInformation
                            // query below and later callers use WaveformId when no reference name
                            // was given.
                            m_Inputs.WaveformReferenceName = (m_Inputs.WaveformReferenceName.Length == 0) ? m_Inputs.WaveformId : m_Inputs.WaveformReferenceName;
                            break;
                        case LoadArbEnum.FileShort:
                            m_Source.LoadShortVsgWaveform(m_Inputs.WaveformReferenceName, m_Inputs.WaveformFilePath + @"\", m_Inputs.WaveformId, m_Inputs.StartOffset, m_Inputs.LengthToLoad);
                            // With no reference name the short waveform is named WaveformId plus
                            // "Short"; "abc" becomes "abcShort".
                            m_Inputs.WaveformReferenceName = String.IsNullOrEmpty(m_Inputs.WaveformReferenceName) ? m_Inputs.WaveformId + "Short" : m_Inputs.WaveformReferenceName;
                            break;
                        case LoadArbEnum.RampArbGeneration:
                            m_Source.GeneratePowerRampArb(m_Inputs.WaveformReferenceName, m_Inputs.MinPower, m_Inputs.MaxPower, m_Inputs.RampArbDuration, m_Inputs.RampArbSampleRate);
                            break;
                        case LoadArbEnum.DoubleArray:
                            m_Source.LoadArbDoubles(m_Inputs.WaveformReferenceName, m_Inputs.ArbDoubles, m_Inputs.ArbSampleRate, m_Inputs.ArbRmsValue, m_Inputs.ArbScaleFactor);
                            break;
                        case LoadArbEnum.DoubleArrayWithMarkers:
                            m_Source.LoadArbDoublesWithMarkers(m_Inputs.WaveformReferenceName, m_Inputs.ArbDoubles, m_Inputs.ArbSampleRate, m_Inputs.ArbRmsValue,
                                                                  m_Inputs.ArbScaleFactor, m_Inputs.ArbMarkers, m_Inputs.ArbRfBlankingMarker);

                            break;
                        case LoadArbEnum.FloatArray:
                            m_Source.LoadArbFloats(m_Inputs.WaveformReferenceName, m_Inputs.ArbFloats, m_Inputs.ArbSampleRate, m_Inputs.ArbRmsValue, m_Inputs.ArbScaleFactor);
                            break;
                        case LoadArbEnum.ShortArray:
                            m_Source.LoadArbShorts(m_Inputs.WaveformReferenceName, m_Inputs.ArbShorts, m_Inputs.ArbSampleRate, m_Inputs.ArbRmsValue, m_Inputs.ArbScaleFactor);
                            break;
                    }

                    double arbSampleRate = 0.0;
                    double rmsValue = 0.0;
                    double arbScaleFactor=0.0;
                    // Sample rate, RMS and scale factor are read back from the source after every
                    // load type, including generated and array ARBs.
                    m_Source.ArbInformation(m_Inputs.WaveformReferenceName, ref arbSampleRate, ref rmsValue, ref arbScaleFactor);
                    m_Outputs.SetArbRmsValue(rmsValue);
                    m_Outputs.SetArbSampleRate(arbSampleRate);
                    m_Outputs.SetArbScaleFactor(arbScaleFactor);
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.CatalogContents))
                {
                    m_Outputs.SetArbCatalogContents(m_Source.GetCatalogContents());
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.ResetCatalog))
                {
                    m_Source.ClearModulationCatalog();
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.ArbInformation))
                {
                    double arbSampleRate = 0.0;
                    double rmsValue = 0.0;
                    double arbScaleFactor=0.0;
                    m_Source.ArbInformation(m_Inputs.WaveformReferenceName, ref arbSampleRate, ref rmsValue, ref arbScaleFactor);
                    m_Outputs.SetArbRmsValue(rmsValue);
                    m_Outputs.SetArbSampleRate(arbSampleRate);
                    m_Outputs.SetArbScaleFactor(arbScaleFactor);
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.EditArbInformation))
                {
                    m_Source.EditArbInformation(m_Inputs.WaveformReferenceName, m_Inputs.ArbSampleRate, m_Inputs.ArbRmsValue, m_Inputs.ArbScaleFactor);
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.PurgeWaveFormFromMemory))
                {
                    m_Source.RemoveArb(m_Inputs.WaveformReferenceName);
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.PlayArb))
                {
                    // The trigger input is configured before playback starts.
                    HADS.SigGen.SourceTriggerInSetting trigInfo = CopyParamToVsgTrigger(m_Inputs);
                    m_Source.SetupSourcePATestTriggerIn(trigInfo);
                    m_Source.PlayArb(m_Inputs.WaveformReferenceName, m_Inputs.ArbPlayStartEvent);
                    m_Outputs.SetVsgArbStateEnable(m_Source.GetArbStateEnable());
                    m_Outputs.SetVsgModulationEnable(m_Source.GetModulationEnable());
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.PlayArbSunset))
                {
                    HADS.SigGen.SourceTriggerInSetting trigInfo = CopyParamToVsgTrigger(m_Inputs);
                    m_Source.SetupSourcePATestTriggerIn(trigInfo);
                    m_Source.PlayArbSubSet(m_Inputs.WaveformReferenceName,
                                       m_Inputs.ArbPlayDuration, m_Inputs.ArbPlayStartEvent);
                    m_Outputs.SetVsgArbStateEnable(m_Source.GetArbStateEnable());
                    m_Outputs.SetVsgModulationEnable(m_Source.GetModulationEnable());

                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.PlayStop))
                {
                    m_Source.PlayArbStop();
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.QueryArbMemory))
                {
                    long availableMemory;
                    long allocatedMemory;
                    long largestMemoryBlock;

                    m_Source.CheckAvailableMemory(out availableMemory, out allocatedMemory, out largestMemoryBlock);

                    m_Outputs.SetArbAvailableMemory(availableMemory);
                    m_Outputs.SetArbAllocatedMemory(allocatedMemory);
                    m_Outputs.SetArbLargestBlockMemory(largestMemoryBlock);
                }
            }
            catch(Exception e)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Error, null, e);
                m_Outputs.setInformation(RetrieveErrorInfo());
            }


        }

        /// <summary>
        /// This method configures Source's test frequency.
        /// </summary>
        private void SourceSetTestFreq()
        {
            // The offset flag is true only when VsgOffsetFreq is nonzero.
            m_Source.SetTestFreq(m_Inputs.VsgCenterFreq, m_Inputs.VsgOffsetFreq, (m_Inputs.VsgOffsetFreq != 0));
        }

        /// <summary>
        /// This method runs the full PA Test sequence - sets up the Vsg, setups up the Vsa, configures the trigger systems
        /// peforms all the measurements requested and generates a complete event.
        /// </summary>
        public void RunPATestSequence()
        {
            try
            {
                //Check whether required measurement.
                CheckInputs(m_Inputs);

                ManualResetEvent[] evt = new[] { new ManualResetEvent(false), new ManualResetEvent(false) };


                // The same pulse ARB generation step runs in RunSourceSettingOnly. It has to come
                // before SetupVsg, which plays WaveformReferenceName.
                if (m_Inputs.GeneratePulseArbSequence)
                {
                    //In a customized ARB Playback scenario, a new ARB file is created in the process
                    //calling this function is a must, if this file is going to be played
                    m_Source.GeneratePulseArbSequence(m_Inputs.WaveformReferenceName,
                                                      m_Inputs.LeadTime, m_Inputs.DutyCycle, m_Inputs.GeneratePulseArbSequenceAlign10MHz);
                }
                SetupVsg();//Since the VSA and VSG share the same trigger line, the VSA trigger must be configured (armed) before the VSG waveform is started.
               
                // SetupVsa runs on a pool thread while the source test frequency is set on
                // another. WaitAll blocks until both events handed to the wrappers are set, so no
                // measurement starts before both finish.
                var thread_vsa = new ThreadWithDelegate(evt[0]) { WorkExternal = SetupVsa };
                ThreadPool.QueueUserWorkItem(thread_vsa.ThreadPoolCallback, 0);

                m_Sw1.Reset();
                m_Sw1.Start();
                //Set Source Test Frequency takes a long time, it is not must have..
                var thread_vsg = new ThreadWithDelegate(evt[1]) { WorkExternal = SourceSetTestFreq };
                ThreadPool.QueueUserWorkItem(thread_vsg.ThreadPoolCallback, 1);
                m_Outputs.SetTime_SetVsgTestFreq(m_Sw1.ElapsedTicks / m_SwFreq * 1000);
                WaitHandle.WaitAll(evt);

                // Turning optimization off here makes SetupPowerAcquisition reconfigure the
                // receiver on every call during the servo, ACPR and harmonic steps. It is switched
                // on only just before the power measurement.
                mApplyOptimization = false;

                // Order matters here. The servo runs first because MeasAcpr may reuse the
                // acquisition setup the servo left on the receiver and the channel power it
                // measured. The power measurement runs after the others because it is the only
                // step that turns mApplyOptimization on.
                if (m_Inputs.MeasurementActives.HasFlag(MeasurementActives.PowerServo))
                {
                    // The symbol rate is taken from the filter bandwidth of channel 0, so Channels
                    // must hold at least one entry.
                    m_Receiver.SymbolRate = m_Inputs.PowerServoAcquisitionInfo.Channels[0].FilterBw;
                    m_Source.SetPowerServoHeadRoom(m_Inputs.PowerServoHeadRoom);
                    ServoInputPower(m_Inputs.PowerServoAcquisitionInfo);
                }
                if (m_Inputs.MeasurementActives.HasFlag(MeasurementActives.ACPR))
                {
                    MeasAcpr(m_Inputs.ACPRAcquisitionInfo);
                }
                if (m_Inputs.MeasurementActives.HasFlag(MeasurementActives.Harmonic))
                {
                    switch (m_Inputs.HarmonicAcquisitionInfo.AcquisitionMode)
                    {
                        case AcquisitionMode.Power:
                            MeasPwrHarms(m_Inputs.HarmonicAcquisitionInfo);
                            break;
                        case AcquisitionMode.Spectrum:
                            measSpecHarms(m_Inputs.HarmonicAcquisitionInfo);
                            break;
                        case AcquisitionMode.Fft:
                            measFftHarms(m_Inputs.HarmonicAcquisitionInfo);
                            break;
                    }
                }
                if (m_Inputs.MeasurementActives.HasFlag(MeasurementActives.IQMeasurement))
                {
                    GetIqData(m_Inputs.IQAcquisitionInfo);
                }
                if (m_Inputs.MeasurementActives.HasFlag(MeasurementActives.PowerMeasurement))
                {
                    mApplyOptimization = true;
                    // The noise figure path replaces the plain power measurement and leaves the
                    // receiver's NoiseFigure flag cleared when it finishes.
                    if (m_Inputs.NoiseFigurePath)
                    {
                        RunNoiseFigure(m_Inputs.PowerAccumulationAcquisitionInfo);
                    }
                    else
                    {
                        MeasPout(m_Inputs.PowerAccumulationAcquisitionInfo);
                    }
                }
                if (m_Inputs.MeasurementActives.HasFlag(MeasurementActives.Spectrum))
                {
                    MeasurePowerSpectrum(m_Inputs.PowerSpectrumAcquisitionInfo);
                }
                if (m_Inputs.MeasurementActives.HasFlag(MeasurementActives.HwFft))
                {
                    // HwFft sets the symbol rate from its own channel 0, overriding the value the
                    // servo set earlier in the same run.
                    m_Receiver.SymbolRate = m_Inputs.HwFftAcquisitionInfo.Channels[0].FilterBw;
                    MeasurePowerByHwFft(m_Inputs.HwFftAcquisitionInfo);
                }
            }
            catch (Exception ex)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Error, null, ex);

                // On any failure all array results are set to null. Results from measurements that
                // had already completed in this run are dropped as well.
                m_Outputs.SetAcprValue(null);
                m_Outputs.SetAcprOverload(null);
                m_Outputs.SetHarmData(null);
                m_Outputs.SetIQData(null);
                m_Outputs.SetSpectrumData(null);
            }
            finally
            {
                // Error information is attached whether the sequence succeeded or failed.
                m_Outputs.setInformation(RetrieveErrorInfo());
            }
        }

        /// <summary>
        /// This method configures Source and Receiver for Peer to Peer operation.
        /// </summary>
        public void RunPeer2Peer()
        {
            try
            {
                //Check whether required measurement.
                CheckInputs(m_Inputs);

                // The argument objects are fields reused across calls. Each call overwrites these
                // fields, and any others keep their earlier values.
                VsgVectorModulatorargs.ReferenceName = m_Inputs.VsgPeerToPeerReferenceName;
                VsgVectorModulatorargs.ModulationType = m_Inputs.VsgPeerToPeerModulationType;
                VsgVectorModulatorargs.DataFormat = m_Inputs.VsgPeerToPeerDataFormat;
                VsgVectorModulatorargs.NumBytes = m_Inputs.VsgPeerToPeerNumBytes;

                VsaDigitizerargs.CaptureID = m_Inputs.VsaPeerToPeerCaptureID;
                VsaDigitizerargs.NumSamples = m_Inputs.VsaPeerToPeerNumSamples;
                VsaDigitizerargs.StartSample = m_Inputs.VsaPeerToPeerStartSample;

                // Two independent chains: at most one VSG action and one VSA action run per call,
                // each the first matching flag in its chain.
                if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.VsgGetAvailablePeerToPeerPorts))
                {
                    m_Outputs.SetVsgAvailablePeerToPeerPorts(m_Source.getVsgAvailablePeerToPeerPorts());
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.PrepareMaster))
                {
                    m_Source.PrepareMaster(VsgVectorModulatorargs, m_Inputs.VsgActivePeerToPeerPortIndex);
                    // The reported values are read back from the argument object after
                    // PrepareMaster returns.
                    m_Outputs.SetVsgPeerToPeerNumBytes(VsgVectorModulatorargs.NumBytes);
                    m_Outputs.SetVsgPeerToPeerModulationType(VsgVectorModulatorargs.ModulationType);
                    m_Outputs.SetVsgPeerToPeerDataformat(VsgVectorModulatorargs.DataFormat);

                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.Prepareslave))
                {
                    m_Source.Prepareslave();
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.VsgAsyncStart))
                {
                    m_Source.StartAsync(m_Inputs.VsgPeerToPeerVisaSessionID, m_Inputs.VsgPeerToPeerSpace, (ulong)m_Inputs.VsgPeerToPeerOffset, m_Inputs.VsgPeerToPeerLength, m_Inputs.VsgActivePeerToPeerPortIndex);
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.VsgSynchronizedStop))
                {
                    m_Source.Stop(m_Inputs.VsgActivePeerToPeerPortIndex);
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.VsgWait))
                {
                    m_Source.Wait(-1, m_Inputs.VsgActivePeerToPeerPortIndex);
                }

                if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.VsaGetAvailablePeerToPeerPorts))
                {
                    m_Outputs.SetVsaAvailablePeerToPeerPorts(m_Receiver.getVsaAvailablePeerToPeerPorts());
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.PrepareSlaves))
                {
                    m_Receiver.PrepareMaster(VsaDigitizerargs, m_Inputs.VsaActivePeerToPeerPortIndex);
                    m_Outputs.SetVsaPeerToPeerDataFormat(VsaDigitizerargs.DataFormat);
                    m_Outputs.SetVsaPeerToPeerScalFactor(VsaDigitizerargs.ScaleFactor);
                    m_Outputs.SetVsaPeerToPeerOverload(VsaDigitizerargs.Overload);
                    m_Outputs.SetVsaPeerToPeerNumBytes(VsaDigitizerargs.NumBytes);
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.VsaAsyncStart))
                {
                    m_Receiver.StartAsync(m_Inputs.VsaPeerToPeerVisaSessionID, m_Inputs.VsaPeerToPeerSpace, (ulong)m_Inputs.VsaPeerToPeerOffset, m_Inputs.VsaPeerToPeerLength, m_Inputs.VsaActivePeerToPeerPortIndex);
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.VsaSynchronizedStop))
                {
                    m_Receiver.Stop(m_Inputs.VsaActivePeerToPeerPortIndex);
                }
                else if (m_Inputs.ActionMethod.HasFlag(ActionMethodEnum.VsaWait))
                {
                    m_Receiver.Wait(-1, m_Inputs.VsaActivePeerToPeerPortIndex);
                }
            }

            catch (Exception ex)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Error, null, ex);
                m_Outputs.SetAcprValue(null);
                m_Outputs.SetAcprOverload(null);
                m_Outputs.SetHarmData(null);
                m_Outputs.SetIQData(null);
                m_Outputs.SetSpectrumData(null);
            }
            finally
            {
                m_Outputs.setInformation(RetrieveErrorInfo());
            }
        }

        /// <summary>
        /// This method configures Source only.
        /// </summary>
        public void RunSourceSettingOnly()
        {
            try
            {
                if (m_Inputs.GeneratePulseArbSequence)
                {
                    m_Source.GeneratePulseArbSequence(m_Inputs.WaveformReferenceName,
                                                      m_Inputs.LeadTime, m_Inputs.DutyCycle, m_Inputs.GeneratePulseArbSequenceAlign10MHz);
                }
                SetupVsg();
                m_Sw1.Reset();
                m_Sw1.Start();
                // Unlike RunPATestSequence, the test frequency is set synchronously, after
                // SetupVsg.
                SourceSetTestFreq();
                m_Outputs.SetTime_SetVsgTestFreq(m_Sw1.ElapsedTicks / m_SwFreq * 1000);
            }
            catch (Exception ex)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Error, null, ex);
            }
            finally
            {
                m_Outputs.setInformation(RetrieveErrorInfo());
            }
        }

        /// <summary>
        /// This method runs noise figure.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        public void RunNoiseFigure(AcquisitionInfo acqInfo)
        {
            try
            {
                NFMeasPout(acqInfo);
            }
            catch (Exception ex)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Error, null, ex);
                m_Outputs.SetAcprValue(null);
                m_Outputs.SetAcprOverload(null);
                m_Outputs.SetHarmData(null);
                m_Outputs.SetIQData(null);
                m_Outputs.SetSpectrumData(null);
            }
            finally
            {
                m_Outputs.setInformation(RetrieveErrorInfo());
                // The NoiseFigure flag is cleared even after a failure, so later runs do not stay
                // in noise figure mode.
                m_Receiver.NoiseFigure = false;
            }
        }
        /// <summary>
        /// This method setup noise source control.
        /// </summary>
        private void SetupNoiseSourceControl()
        {
            m_Receiver.NoiseFigure = true;
        }

        /// <summary>
        /// This method verifies input settings and throw approperate exception.
        /// </summary>
        /// <param name="parameters"> parameters </param>
        public void CheckInputs(PowerServoParameters parameters)
        {
            // A null FrontEndSetup also fails this type test. Errors are only recorded, not
            // thrown, so the caller continues.
            if (!(parameters.FrontEndSetup is ModularFrontEndSetup))
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.FatalError,
                                              null, "FrontEndSetup should not be null");
                // Returning here avoids reading RangingMode from a missing or foreign front end
                // setup.
                return;
            }
            if (PowerRangingMode.Optimized != parameters.FrontEndSetup.RangingMode)
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.FatalError,
                                              null, "Ranging mode is not supported");
            }
        }

        /// <summary>
        /// This method configures Source for operation.
        /// </summary>
        public void SetupVsg()
        {
            Exception thrownException = null;

            HADS.SigGen.PATestVsgSetup vsgSettings = CopyToVsgSetupParam(m_Inputs);
            HADS.SigGen.SigGenTriggerOutSetup[] vsgTrigOut = CopyToVsgTrigOutParam(m_Inputs);
            HADS.SigGen.SourceTriggerInSetting vsgTrigIn = CopyParamToVsgTrigger(m_Inputs);

            m_Sw1.Reset();
            m_Sw1.Start();

            double arbSampleRate= 0.0;
            double arbRMSValue = 0.0;
            double arbScaleFactor=0.0;
            try
            {
                // ARB information is queried only when a test waveform name is given; the output
                // values stay 0.0 otherwise.
                if (vsgSettings.TestWaveform.Trim().Length != 0)
                {
                    m_Source.ArbInformation(vsgSettings.TestWaveform, ref arbSampleRate, ref arbRMSValue, ref arbScaleFactor);
                }

                m_Source.PATestSetupVsg(vsgSettings, vsgTrigOut, vsgTrigIn);
            }
            catch (Exception e)
            {
                // The exception is held back so the timing, ARB and modulation state outputs are
                // still recorded before it is rethrown.
                thrownException = e;
            }
            m_Outputs.SetTime_SetupVsg(m_Sw1.ElapsedTicks / m_SwFreq * 1000);
            m_Outputs.SetArbRmsValue(arbRMSValue);
            m_Outputs.SetArbSampleRate(arbSampleRate);
            m_Outputs.SetVsgArbStateEnable(m_Source.GetArbStateEnable());
            m_Outputs.SetVsgModulationEnable(m_Source.GetModulationEnable());

            if (thrownException != null)
            {
                // The rethrown exception carries the original only as text from ToString in its
                // message, not as InnerException.
                throw new Exception(String.Format("SetupVsg Error : {0}", thrownException.ToString()));
            }
        }

        /// <summary>
        /// Checks if a new SetupVsg call is required or if a new call with idntical signature as previous call can be skipped.
        /// </summary>
        /// <param name="vsgSettings">PATestVsgSetup</param>
        /// <param name="vsgTrigOut">SigGenTriggerOutSetup array</param>
        private bool SetupVsgRequired(HADS.SigGen.PATestVsgSetup vsgSettings, HADS.SigGen.SigGenTriggerOutSetup[] vsgTrigOut)
        {
            // Any other algorithm having run last, or an empty cache, forces a setup.
            if (!ReferenceEquals(PhysicsAlgorithm.m_PreviousAlgorithm, this) || m_PreviousVsgSettings == null ||
                   m_PreviousVsgTrigOut == null)
            {
                return true;
            }

            bool isVsgSetupChanged = !vsgSettings.Equals(m_PreviousVsgSettings);
            bool isVsgTrigOutChanged = !CompareVsgTrigOut(m_PreviousVsgTrigOut, vsgTrigOut);

            return isVsgSetupChanged | isVsgTrigOutChanged;
        }

        /// <summary>
        /// It is used for comparing VsgTrigOut two instance.
        /// </summary>
        /// <param name="vsgTrigOut"> vsgTrigOut </param>
        private bool CompareVsgTrigOut(HADS.SigGen.SigGenTriggerOutSetup[] prevVsgTrigOut, HADS.SigGen.SigGenTriggerOutSetup[] vsgTrigOut)
        {
            // A null array on either side, or a length mismatch, counts as different, and so does
            // any element that is not Equals.
            if (prevVsgTrigOut == null || vsgTrigOut == null || vsgTrigOut.Length != prevVsgTrigOut.Length)
            {
                return false;
            }

            for (int i = 0; i < vsgTrigOut.Length; ++i)
            {
                if (!prevVsgTrigOut[i].Equals(vsgTrigOut[i]))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// This method copies parameters from the inputs to "PATestVsgSetup" struct.
        /// </summary>
        /// <param name="inputs"> inputs </param>
        private HADS.SigGen.PATestVsgSetup CopyToVsgSetupParam(PowerServoParameters inputs)
        {
            //CenterFreq,OutputPort,OutputPower,TestWaveform,IsSequence, BasebandPowerMode, UserDefinePower, BasebandDelay, RFBlank
            HADS.SigGen.PATestVsgSetup vsgSetup = new HADS.SigGen.PATestVsgSetup
            {
                CenterFreq = m_Inputs.VsgCenterFreq,
                OutputPort = m_Inputs.SignalOutput,
                OutputPower = m_Inputs.OutputPower,
                TestWaveform = m_Inputs.WaveformReferenceName,
                IsSequence = (m_Inputs.ArbPlayType == ArbPlayType.FullFile ? true : false),
                UseShortWaveform = (m_Inputs.ArbPlayType == ArbPlayType.Sunset ? true : false),
                ShortTime = m_Inputs.ArbPlayDuration,
                OutputEnable = m_Inputs.OutputEnable,
                BasebandPowerMode = m_Inputs.BasebandPowerMode,
                UserDefinePower = m_Inputs.UserDefinePower,
                RFBlank = m_Inputs.RFBlank,
                BasebandDelay = m_Inputs.BasebandDelay,
                BaseGainBalance = m_Inputs.BasebandGainBalance,
                StartPlaybackOn10MHzClock = m_Inputs.StartPlaybackOn10MHzClock,
                ModulationEnable = m_Inputs.ModulationEnable,
                ArbStateEnable = m_Inputs.ArbStateEnable,
                OptimizationMode = m_Inputs.VsgWorkOptimization,
            };
            vsgSetup.IM3OptimizationSwitch = m_Inputs.IM3OptimizationSwitch;

            return vsgSetup;
        }

        /// <summary>
        /// This method copies parameters from the inputs to "SourceTriggerInSetting" struct.
        /// </summary>
        /// <param name="inputs"> inputs </param>
        private HADS.SigGen.SourceTriggerInSetting CopyParamToVsgTrigger(PowerServoParameters inputs)
        {
            HADS.SigGen.SourceTriggerInSetting vsgTrigIn = new HADS.SigGen.SourceTriggerInSetting
            {
                VsgTrigEnable = inputs.VsgTriggerEnabled,
                VsgTriggerDelay = inputs.VsgTriggerDelay,
                VsgTriggerSelection = inputs.VsgTriggerSource,
                VsgTrigHoldOff = inputs.VsgTriggerHoldoff,
                VsgTrigLevel = inputs.VsgTriggerLevel,
                VsgTrigSlope = inputs.VsgTriggerSlope,
                VsgTrigTermination = inputs.VsgTriggerTermination,
                VsgTrigTimeout = inputs.VsgTriggerTimeout,
                VsgTrigTimeoutMode = inputs.VsgTriggerTimeoutMode,
                VsgTrigType = inputs.VsgTriggerInputMode,
                VsgTrigDuration = inputs.VsgTriggerPulseWidth,
                PlaybackMode = inputs.PlaybackMode,
                NextTriggerAction =   inputs.NextTriggerAction ,
                ArbRestart  = inputs.ArbRestart,
                ArbPlayStartEvent = inputs.ArbPlayStartEvent,
                VsgTriggerRouteOutDestination = inputs.VsgTriggerRouteOutDestination

            };

            return vsgTrigIn;
        }
        /// <summary>
        /// This method copies parameters from the inputs to "SigGenTriggerOutSetup" struct.
        /// </summary>
        /// <param name="inputs"> inputs </param>
        private HADS.SigGen.SigGenTriggerOutSetup[] CopyToVsgTrigOutParam(PowerServoParameters inputs)
        {
            // TriggerOutputs must hold at least three entries; fewer makes this indexing throw,
            // and entries beyond the third are ignored.
            TriggerOutputInfo trigOutput1 = inputs.TriggerOutputs[0];
            TriggerOutputInfo trigOutput2 = inputs.TriggerOutputs[1];
            TriggerOutputInfo trigOutput3 = inputs.TriggerOutputs[2];

            HADS.SigGen.SigGenTriggerOutSetup[] vsgTrigOut = new HADS.SigGen.SigGenTriggerOutSetup[3];
            vsgTrigOut[0] = new HADS.SigGen.SigGenTriggerOutSetup();
            vsgTrigOut[0].TriggerOutRoute = trigOutput1.TriggerOutRoute;
            vsgTrigOut[0].TriggerOutSync = trigOutput1.TriggerOutSync;
            vsgTrigOut[0].TriggerOutMarkerRouting = trigOutput1.TriggerOutMarkerRouting;
            vsgTrigOut[0].Enable = trigOutput1.TriggerOutEnable;
            vsgTrigOut[0].TrigOutPolarity = trigOutput1.TriggerOutPolarity;
            vsgTrigOut[0].TrigOutPulseWidth = trigOutput1.TriggerOutPulseWidth;
            vsgTrigOut[0].TrigOutMode = trigOutput1.TriggerOutMode;

            vsgTrigOut[1] = new HADS.SigGen.SigGenTriggerOutSetup();
            vsgTrigOut[1].TriggerOutRoute = trigOutput2.TriggerOutRoute;
            vsgTrigOut[1].TriggerOutSync = trigOutput2.TriggerOutSync;
            vsgTrigOut[1].TriggerOutMarkerRouting = trigOutput2.TriggerOutMarkerRouting;
            vsgTrigOut[1].Enable = trigOutput2.TriggerOutEnable;
            vsgTrigOut[1].TrigOutPolarity = trigOutput2.TriggerOutPolarity;
            vsgTrigOut[1].TrigOutPulseWidth = trigOutput2.TriggerOutPulseWidth;
            vsgTrigOut[1].TrigOutMode = trigOutput2.TriggerOutMode;

            vsgTrigOut[2] = new HADS.SigGen.SigGenTriggerOutSetup();
            vsgTrigOut[2].TriggerOutRoute = trigOutput3.TriggerOutRoute;
            vsgTrigOut[2].TriggerOutSync = trigOutput3.TriggerOutSync;
            vsgTrigOut[2].TriggerOutMarkerRouting = trigOutput3.TriggerOutMarkerRouting;
            vsgTrigOut[2].Enable = trigOutput3.TriggerOutEnable;
            vsgTrigOut[2].TrigOutPolarity = trigOutput3.TriggerOutPolarity;
            vsgTrigOut[2].TrigOutPulseWidth = trigOutput3.TriggerOutPulseWidth;
            vsgTrigOut[2].TrigOutMode = trigOutput3.TriggerOutMode;


            return vsgTrigOut;
        }

        /// <summary>
        /// This method configures Receiver for operation.
        /// </summary>
        private void SetupVsa()
        {
            //convert input parameters into instrument API input parameters
            HADS.SigAcq.VsaSetup vsaSetting = CopyToParamVsaSetup(m_Inputs);
            vsaSetting.ApplyOptimize = false;

            HADS.SigAcq.ReceiverTriggerInSetting trigIn = CopyParamToVsaTrigger(m_Inputs);


            // Skipping the setup is considered only for power measurements. Every other
            // measurement configures the receiver in full.
            if (m_Inputs.MeasurementActives.HasFlag(MeasurementActives.PowerMeasurement))
            {
                // On this early return the trigger event delegates, the SetupVsa time and the IF
                // filter type output are not written for this run.
                if (!SetupVsaRequired(vsaSetting, trigIn))
                {
                    return; 
                }

                // ApplyOptimize is set only when this instance also ran the previous algorithm,
                // since the cached settings describe only that run.
                if (ReferenceEquals(PhysicsAlgorithm.m_PreviousAlgorithm, this))
                {
                    vsaSetting.ApplyOptimize = true;
                }
            }
            else
            {
                // The caches are cleared so that the next power measurement does a full setup
                // instead of comparing against settings from a different measurement.
                m_PreviousVsaSettings = null;
                m_PreviousVsaTrigIn = null;
            }

            m_Sw1.Reset();
            m_Sw1.Start();

            m_Receiver.SetupVsa(vsaSetting, trigIn);
            // Trigger delegates are connected only when TriggerSource is not its zero value and
            // are disconnected otherwise, so a receiver reused by another run does not keep
            // calling these handlers.
            SetupTriggerEventDelegates(SubscribeToTriggerEvents);
            m_Outputs.SetTime_SetupVsa(m_Sw1.ElapsedTicks / m_SwFreq * 1000);
            m_Outputs.SetIFFilterType(m_Receiver.IFFilterType);
        }

        /// <summary>
        /// Checks if a new SetupVsa call is required or if a new call with idntical signature 
        /// as previous call can be skipped.
        /// </summary>
        /// <param name="vsaSettings">VsaSetup</param>
        /// <param name="vsaTrigIn">ReceiverTriggerInSetting</param>
        /// <returns>TRUE - new SetupVsa call is required. FALSE - no new SetupVsa call required.</returns>
        private bool SetupVsaRequired(HADS.SigAcq.VsaSetup vsaSettings, HADS.SigAcq.ReceiverTriggerInSetting vsaTrigIn)
        {
            bool isVsaSettingsChanged = true;
            bool isVsaTrigInChanged = true;

            // The caches are static and shared by every instance. Clones are stored even when
            // another algorithm ran last, so the next call from this instance has something to
            // compare against.
            if (!ReferenceEquals(PhysicsAlgorithm.m_PreviousAlgorithm, this))
            {
                // Clones keep the cache independent of the objects handed to the receiver and of
                // later input changes.
                m_PreviousVsaSettings = (HADS.SigAcq.VsaSetup)vsaSettings.Clone();
                m_PreviousVsaTrigIn = (HADS.SigAcq.ReceiverTriggerInSetting)vsaTrigIn.Clone();
                return true;
            }

            // An empty cache is filled and still counts as changed, so the receiver is configured.
            if (m_PreviousVsaSettings == null)
            {
                m_PreviousVsaSettings = (HADS.SigAcq.VsaSetup)vsaSettings.Clone();
            }
            else if (vsaSettings.EqualsAll(m_PreviousVsaSettings))
            {
                isVsaSettingsChanged = false;
            }
            else
            {
                m_PreviousVsaSettings = (HADS.SigAcq.VsaSetup)vsaSettings.Clone();
            }

            if (m_PreviousVsaTrigIn == null)
            {
                m_PreviousVsaTrigIn = (HADS.SigAcq.ReceiverTriggerInSetting)vsaTrigIn.Clone();
            }
            else if (m_PreviousVsaTrigIn.Equals(vsaTrigIn))
            {
                isVsaTrigInChanged = false;
            }
            else
            {
                m_PreviousVsaTrigIn = (HADS.SigAcq.ReceiverTriggerInSetting)vsaTrigIn.Clone();
            }

            return isVsaSettingsChanged | isVsaTrigInChanged;
        }

        /// <summary>
        /// This method copies parameters from the inputs to "VsaSetup" struct.
        /// </summary>
        /// <param name="inputs">PowerServoParameters</param>
        private HADS.SigAcq.VsaSetup CopyToParamVsaSetup(PowerServoParameters inputs)
        {
            HADS.SigAcq.VsaSetup vsaSetting = new HADS.SigAcq.VsaSetup();

            vsaSetting.CenterFreq = inputs.VsaCenterFreq;
            vsaSetting.OffsetFreq = inputs.VsaOffsetFreq;
            vsaSetting.SignalInput = inputs.SignalInput;
            
            vsaSetting.OptimizationMode = inputs.VsaWorkOptimization;
            vsaSetting.IFBandWidthAutoMdoe = inputs.IFFilterAutoMode;
            vsaSetting.IfFilter = inputs.IFFilterType;
            vsaSetting.NoiseFigurePath = inputs.NoiseFigurePath;

            // Without a front end setup, the input power, peak-to-average and mixer level offset
            // keep their defaults.
            if (inputs.FrontEndSetup != null)
            {
                ModularFrontEndSetup peakPwrCfg = inputs.FrontEndSetup as ModularFrontEndSetup;

                vsaSetting.InputPower = peakPwrCfg.NominalPower;
                vsaSetting.PeakToAverage = peakPwrCfg.PeakToAveragePowerRatio;
                if (m_Inputs.NoiseFigurePath)
                {
                    // On the noise figure path the peak-to-average value is forced to 12, whatever
                    // ratio the front end setup gives.
                    vsaSetting.PeakToAverage = 12;
                }
                vsaSetting.MixerLevelOffset = peakPwrCfg.MixerLevelOffset;
            }

            return vsaSetting;
        }

        /// <summary>
        /// This method copies parameters from the inputs to "ReceiverTriggerInSetting" struct.
        /// </summary>
        /// <param name="inputs">PowerServoParameters</param>
        private HADS.SigAcq.ReceiverTriggerInSetting CopyParamToVsaTrigger(PowerServoParameters inputs)
        {
            HADS.SigAcq.ReceiverTriggerInSetting vsaTrigIn = new HADS.SigAcq.ReceiverTriggerInSetting
            {
                VsaTrigEnable = inputs.TriggerEnabled,
                VsaTriggerDelay = inputs.TriggerDelay,
                VsaTriggerSelection = inputs.TriggerSource,
                VsaTrigHoldOff = inputs.TriggerHoldoff,
                VsaTrigLevel = inputs.TriggerLevel,
                VsaTrigSlope = inputs.TriggerSlope,
                VsaTrigTermination = inputs.TriggerTermination,
                VsaTrigTimeout = inputs.TriggerTimeout,
                VsaTrigTimeoutMode = inputs.TriggerTimeoutMode,
                VsaTrigType = inputs.TriggerInputMode,
                VsaTrigRouteOutDestination = inputs.TriggerRouteOutDestination,
                VsaTrigRouteInSource = inputs.TriggerRouteInSource
            };
            return vsaTrigIn;
        }

        /// <summary>
        /// This method arms the trigger system.
        /// </summary>
        /// <param name="restartArbPlay">If true, stops and restarts arb playback. False, just stops.</param>
        private void ArmTrigger(bool restartArbPlay = true)
        {
            // The ARB is restarted only when RestartSourcePlayOnArm is set and the receiver
            // reports trigger mode through IsInTriggerMode(0). Otherwise the caller's request is
            // overridden to false.
            if (!m_Inputs.RestartSourcePlayOnArm || !m_Receiver.IsInTriggerMode(0))
            {
                restartArbPlay = false;
            }

            // Stopping the ARB, arming the receiver and then restarting the ARB makes the waveform
            // start only after the receiver is armed on the shared trigger line.
            if (restartArbPlay)
            {
                m_Source.StopPlayingArb();
            }

            m_Receiver.WaitArm(true, m_Inputs.TriggerTimeoutMode, m_Inputs.TriggerTimeout);

            if (restartArbPlay)
            {
                m_Source.ResartPlayingArb();

            }

            // Both waits take the current abort handler, so an abort can end a wait for a trigger
            // or for completion.
            m_Receiver.WaitTrigger(true, m_Inputs.TriggerTimeoutMode, m_Inputs.TriggerTimeout, m_currentAbortHandler);

            m_Receiver.WaitDone(true, m_Inputs.TriggerTimeoutMode, m_Inputs.TriggerTimeout, m_currentAbortHandler);
        }
        /// <summary>
        /// This method selects the mode of data acqusition and reads the power value from the instrumant. It can be used for both powerServo and powerMeasurement.
        /// </summary>
        /// <param name="overload">Signal Overload status </param>
        private double ReadPower(ref bool overload)
        {
            // Every read arms and completes a new acquisition, so repeated calls measure new data.
            ArmTrigger();
            double powerMeasured = m_Receiver.ReadPower(ref overload);

            return powerMeasured;
        }
        /// <summary>
        /// This method selects the mode of data acqusition and reads the power value from the instrumant. It can be used for both powerServo and powerMeasurement.
        /// </summary>
        /// <param name="overload">Signal Overload status </param>
        private void ReadMagnitudeData(ref bool overload, int samples)
        {
            ArmTrigger();
            m_Receiver.ReadMagnitudeData(ref overload, samples);
        }

        /// <summary>
        /// This method selects the mode of data acqusition and reads the power spectrum value from the instrumant. It can be used for both powerServo and spectrum measurement.
        /// </summary>
        /// <param name="spectrumData"> spectrum data read from hardware </param>
        /// <param name="overload">Signal Overload status </param>
        /// <param name="fStart">Start frequency of spectrum data</param>
        /// <param name="fDelta">Frequency step of spectrum data</param>
        private void ReadPowerSpectrum(ref double[] spectrumData, ref bool overload, ref double fStart, ref double fDelta)
        {
            ArmTrigger();
            m_Receiver.ReadPowerSpectrum(ref spectrumData, ref overload, ref fStart, ref fDelta);
        }
        /// <summary>
        ///  This method selects the mode of data acqusition and reads the IQ data from the instrumant. 
        /// </summary>
        /// <param name="numSamples">Number of samples to read</param>
        /// <param name="iqUnits">Units of the IQ data</param>
        /// <param name="iqDataOut">IQ data read from hardware</param>
        /// <param name="overload">Signal Overload status </param>
        private void GetIqData(int numSamples, IQUnitsEnum iqUnits, ref double[] iqDataOut, ref bool overload)
        {           
            // IQ reads never restart ARB playback, even when RestartSourcePlayOnArm is set.
            ArmTrigger(restartArbPlay:false);

            m_Receiver.GetIqData(numSamples, iqUnits, ref iqDataOut, ref overload);
        }

        /// <summary>
        /// This method adjust Source output power to match the channel power of VSA to target value.
        /// </summary>
        /// <param name="acqInfo">Acquisition info.</param>
        public bool ServoInputPower(AcquisitionInfo acqInfo)
        {
            m_Sw1.Reset();
            m_Sw1.Start();

            bool overloadInServo = false;
            double readPwr = 0.0;
            int servoCount = 0;
            double slaveOffsetFromMaster = 4.5;
            bool servoContinue = false;
            bool servoPass = true;
            bool isFftAcq = (acqInfo.AcquisitionMode == AcquisitionMode.Fft);
            bool isPwrAcq = (acqInfo.AcquisitionMode == AcquisitionMode.Power);
            double targetPout = m_Inputs.TargetPout;

            //used to limit the source power level
            //Pbaseband = PbasebandMax + (relSlave - relMaster)
            double vsgMaxBasebandPower;
            double basebandGainBalanceOffset;
            double vsgBasebandPower;
            // BasebandInfo supplies the baseband maximum, the gain balance offset and the current
            // slave offset. The starting value of 4.5 above is never used, because an out argument
            // must be assigned by the callee.
            m_Source.BasebandInfo(out vsgMaxBasebandPower, out basebandGainBalanceOffset, out slaveOffsetFromMaster);


            if (isFftAcq)
            {
                SetupFFTAcquisition(acqInfo, 0);
            }
            else if (isPwrAcq)
            {
                SetupPowerAcquisition(acqInfo, 0);
            }

            ChannelInfo channel = acqInfo.Channels[0];

            // Baseband check value is the slave offset minus the gain balance offset. For example,
            // a slave offset of -3 dB and a balance offset of 1 dB give -4 dB. The loop test and
            // the final pass check both need this value to stay below zero.
            vsgBasebandPower = slaveOffsetFromMaster - basebandGainBalanceOffset;

            // Each pass takes a fresh acquisition and, if needed, one correction of the source.
            // The loop goes on only while the reading is outside PoutMargin, fewer than 10 reads
            // have been taken, the baseband value is below zero and the hardware is not simulated.
            // On simulated hardware the body therefore runs exactly once.
            do
            {
                if (isFftAcq)
                {
                    ReadMagnitudeData(ref overloadInServo, acqInfo.FftLength);
                    //setup fft parameters to call dsp fft.
                    HADS.SigAcq.RxChannleFilterSetting filterSetting = new HADS.SigAcq.RxChannleFilterSetting(channel.FilterType, channel.FilterBw, channel.FilterAlpha);
                    readPwr = m_Receiver.CalcPowerFromFftData(0, channel.IFBW, filterSetting, acqInfo.FftLength, false);
                }
                else if (isPwrAcq)
                {
                    readPwr = ReadPower(ref overloadInServo);
                }

                // A correction is made only when the reading is outside ±PoutMargin. Example: a
                // target of 10 dBm, a margin of 0.5 dB and a reading of 7.5 dBm give deltaPwr =
                // 2.5 dB.
                if (Math.Abs(readPwr - targetPout) > m_Inputs.PoutMargin)
                {
                    servoContinue = false;

                    double deltaPwr = targetPout - readPwr;
                    // This value is computed from the slave offset before AdjustOutputPower
                    // returns the new one. So the loop test and the final check see the value from
                    // before the latest adjustment.
                    vsgBasebandPower = slaveOffsetFromMaster - basebandGainBalanceOffset;

                    // Check if we exceed the source output maximum to avoid overload.
                    if ((m_Source.ReadOutputPower() + targetPout - readPwr) > m_Inputs.OutputMaxLimit)
                    {
                        break;
                    }
                        // Check to ensure we don't need more power than the source can produce on Baseband ports

                    else if ((vsgBasebandPower + deltaPwr > -2 * vsgMaxBasebandPower) && (vsgBasebandPower + deltaPwr < 0))
                    {
                           // Reached when the projected baseband level lies strictly between -2 ×
                           // vsgMaxBasebandPower and 0. With a maximum of 5 the window is (-10,
                           // 0), so -4 + 2.5 = -1.5 is accepted.
                           servoContinue = true;
                        // AdjustOutputPower returns the new slave offset, and the next pass
                        // computes the baseband value from it.
                        slaveOffsetFromMaster = m_Source.AdjustOutputPower(servoContinue, readPwr, targetPout);                 
                    }
                    else // The power servo could not reach the target power with the given source settings and VSA setup 
                    {
                        // The projected baseband level is outside the window. No adjustment is
                        // made, the failure is logged as an error, and the loop stops.
                        servoPass = false;
                        string errMessage = string.Format("measPout = {0}, Out of power servo range!", readPwr.ToString());
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.Error, null, errMessage);
                        break;
                    }
                }
                // servoCount counts reads, not corrections, so a first reading already inside the
                // margin reports 1.
                servoCount++;
            } while ((Math.Abs(readPwr - targetPout) > m_Inputs.PoutMargin) &&
                     (servoCount < 10) && ((vsgBasebandPower < 0) && !SimulatedHardware));

            // Check if the power servo has been successful and if not ensure the failure is logged
            if ((vsgBasebandPower > 0) || ((Math.Abs(readPwr - targetPout) > m_Inputs.PoutMargin)))
            {
                // The servo also fails when the loop ended by hitting the 10-read limit or the
                // OutputMaxLimit break, or when the baseband value ended above zero.
                servoPass = false;
            }

            // FE-Src: Extact the latest source power info.
            m_Source.ReadOutputPower();

            // Kept for MeasAcpr, which uses it as the ACPR reference when UseChanPwrForRef is set.
            // That is only meaningful when the servo ran earlier in the same sequence.
            m_Pout_ChannelPower = readPwr;

            // Record the outputs
            m_Outputs.SetTime_PowerServo(m_Sw1.ElapsedTicks / m_SwFreq * 1000);
            m_Outputs.SetServoCount(servoCount);
            m_Outputs.SetPout_ChannelPower(readPwr);
            m_Outputs.SetServoPass(servoPass);
            m_Outputs.SetOverloadInServo(overloadInServo);
            m_Outputs.SetVsgRFPower(m_Source.ReadRFPower());
            m_Outputs.SetVsgBasebandPower(m_Source.ReadBasebandPower());

            if (isFftAcq)
            {
                // The buffer is reused across runs and reallocated only when the FFT length
                // changes.
                if (RawFftData == null || RawFftData.Length != acqInfo.FftLength)
                {
                    RawFftData = new double[acqInfo.FftLength];
                }
                m_Receiver.GetRawFftData(ref RawFftData);
                m_Outputs.SetRawFftData(RawFftData);
                m_Outputs.SetActualFftSize(acqInfo.FftLength);
            }
            else
            {
                // A servo run in power mode reports no raw FFT data and a size of 0.
                // MeasurePowerByHwFft, later in the same sequence, overwrites both.
                m_Outputs.SetRawFftData(null);
                m_Outputs.SetActualFftSize(0);
            }

            return servoPass;
        }

        private bool IsSameAcqModeWithPowerServo(AcquisitionMode acqMode)
        {

            // True only when the servo is active in this request with the same acquisition mode.
            // MeasAcpr then reuses the servo's receiver setup.
            return (m_Inputs.MeasurementActives.HasFlag(MeasurementActives.PowerServo) && (m_Inputs.PowerServoAcquisitionInfo.AcquisitionMode == acqMode));
        }

        /// <summary>
        /// This method measures ACPR and ACLR using spectral and FFT transform.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        public void MeasAcpr(AcquisitionInfo acqInfo)
        {
            m_Sw1.Reset();
            m_Sw1.Start();

            int chanNums;
            int startIdx;
            int avgNum = m_Inputs.AcprAvgNum;

            HADS.SigAcq.RxChannleFilterSetting filterSetting;
            double readPwr = -200;
            bool overload = false;
            double refPwr = 0.0;

            bool isFftAcq = (acqInfo.AcquisitionMode == AcquisitionMode.Fft);
            bool isPwrAcq = (acqInfo.AcquisitionMode == AcquisitionMode.Power);
            // When the servo ran in this request with the same acquisition mode, the receiver is
            // still configured from the servo and no new setup is made.
            bool isNewSetup=!IsSameAcqModeWithPowerServo(acqInfo.AcquisitionMode);

            // The acquisition state is saved here and recalled at the end, so measurements after
            // ACPR see the receiver as it was before, despite the per-channel reconfiguration
            // below.
            m_Receiver.SaveAcquisitionStates();

            // In a new FFT setup one capture is taken here. With AcprAvgNum of 1 or less, the
            // reference and every offset channel are computed from that single capture, or from
            // the servo's last capture when the setup is reused.
            if (isNewSetup)
            {
                if (isFftAcq)
                {
                    SetupFFTAcquisition(acqInfo, 0);
                    ReadMagnitudeData(ref overload, acqInfo.FftLength);
                }
                else if (isPwrAcq)
                {
                    SetupPowerAcquisition(acqInfo, 0);
                }
            }
            // Reference choice. With UseChanPwrForRef, every channel is an offset channel and the
            // servo's channel power is the reference. Otherwise channel 0 is measured as the
            // reference and only the remaining channels produce ACPR values.
            if (m_Inputs.UseChanPwrForRef == true)
            {
                chanNums = acqInfo.Channels.Length;
                startIdx = 0;
                refPwr = m_Pout_ChannelPower;
            }
            else
            {
                // Example: 5 channels without UseChanPwrForRef give 4 ACPR values, taken from
                // channels 1 to 4 and stored at indices 0 to 3.
                chanNums = acqInfo.Channels.Length - 1;
                startIdx = 1;
                if (isFftAcq)
                {
                    filterSetting = new HADS.SigAcq.RxChannleFilterSetting(acqInfo.Channels[0].FilterType, acqInfo.Channels[0].FilterBw, acqInfo.Channels[0].FilterAlpha);
                    refPwr = m_Receiver.CalcPowerFromFftData(0, acqInfo.Channels[0].IFBW, filterSetting, acqInfo.FftLength, false);
                }
                else if (isPwrAcq)
                {
                    refPwr = ReadPower(ref overload);
                }
            }

            double[] acpr = new double[chanNums];
            bool[] overloadChan = new bool[chanNums];

            ChannelInfo channel = new ChannelInfo();
            for (int i = startIdx; i < chanNums + startIdx; i++)
            {
                double sumPwr = 0.0;
                double sumPowLin = 0.0;
                channel = acqInfo.Channels[i];
                filterSetting = new HADS.SigAcq.RxChannleFilterSetting(channel.FilterType, channel.FilterBw, channel.FilterAlpha);
                if (isFftAcq)
                {
                    if (avgNum > 1)
                    {
                        for (int j = 0; j < avgNum; j++)
                        {

                            ReadMagnitudeData(ref overload, acqInfo.FftLength);
                            sumPowLin = m_Receiver.CalcPowerFromFftData(channel.OffsetFrequency,
                                channel.IFBW, filterSetting, acqInfo.FftLength, false);
                            // Averaging is done on linear power, not on dB. For example, -40 and
                            // -50 dBm become 1e-4 and 1e-5 mW. Their mean, 5.5e-5 mW, is -42.6
                            // dBm, whereas the dB average would give -45.
                            sumPowLin = Math.Pow(10.0, (sumPowLin / 10.0));
                            sumPwr += sumPowLin;
                        }
                        readPwr = 10.0 * Math.Log10(sumPwr / avgNum);
                    }
                    else
                    {
                        readPwr = m_Receiver.CalcPowerFromFftData(channel.OffsetFrequency, channel.IFBW, filterSetting, acqInfo.FftLength, false);
                    }
                }
                else if (isPwrAcq)
                {
                    // In power mode each offset channel gets its own acquisition setup and
                    // receiver tuning, and then a fresh read for every average.
                    SetupPowerAcquisition(acqInfo, i);
                    m_Receiver.SetTestFreq(m_Inputs.VsaCenterFreq, channel.OffsetFrequency, true);
                    if (avgNum > 1)
                    {
                        for (int j = 0; j < avgNum; j++)
                        {                                                        
                            readPwr = ReadPower(ref overload);
                            sumPowLin = Math.Pow(10.0, (readPwr / 10.0));
                            sumPwr += sumPowLin;
                        }
                        readPwr = 10.0 * Math.Log10(sumPwr / avgNum);
                    }
                    else
                    {
                        readPwr = ReadPower(ref overload);
                    }
                }

                // The result is relative to the reference. An offset channel at -45 dBm with a 5
                // dBm reference gives -50 dB.
                acpr[i - startIdx] = readPwr - refPwr;
                overloadChan[i - startIdx] = overload;
            }

            // The saved state is recalled before the outputs are recorded. A failure above skips
            // the recall.
            m_Receiver.RecallAcquisitionStates();
            m_Outputs.SetTime_AcprMeas(m_Sw1.ElapsedTicks / m_SwFreq * 1000);
            m_Outputs.SetAcprOverload(overloadChan);
            m_Outputs.SetAcprRefValue(refPwr);
            m_Outputs.SetAcprValue(acpr);
        }

        /// <summary>
        /// 10·log10(V² / (0.001·R)). Example: V² = 0.05 and R = 50 Ω give 0.05 / 0.05 = 1, which is
        /// 0 dBm.
        /// </summary>
        private double voltsSquare2dBm(double voltsSquared, double impedance)
        {

            double dBm;
            dBm = 10 * Math.Log10(voltsSquared / (0.001 * impedance));


            return dBm;

        }


        /// <summary>
        /// This method measures power of sepcific harmonics using power acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        private void MeasPwrHarms(AcquisitionInfo acqInfo)
        {
            double vsaFreq = m_Inputs.VsaCenterFreq;
            bool overload = false;
            double[] harmPwr = new double[m_Inputs.MaxHarmNum];

            m_Receiver.SaveAcquisitionStates();
            SetupPowerAcquisition(acqInfo, 0);

            // The fundamental is the center frequency plus any nonzero offset.
            if (m_Inputs.VsaOffsetFreq != 0)
            {
                vsaFreq = m_Inputs.VsaCenterFreq + m_Inputs.VsaOffsetFreq;
            }

            for (int harmNum = 0; harmNum < m_Inputs.MaxHarmNum; harmNum++)
            {
                bool saturated = false;

                // Harmonic index 0 is the fundamental. With a 1 GHz fundamental and MaxHarmNum 3,
                // the receiver is tuned to 1, 2 and 3 GHz.
                m_Receiver.SetTestFreq(vsaFreq * (harmNum + 1), 0, false);

                harmPwr[harmNum] = ReadPower(ref saturated);

                // The overload flag is sticky: one saturated harmonic marks the whole set.
                if (saturated)
                {
                    overload = true;
                }
            }

            m_Receiver.RecallAcquisitionStates();
            m_Outputs.SetHarmData(harmPwr);
            m_Outputs.SetHarmOverload(overload);
        }

        /// <summary>
        /// This method measures power of sepcific harmonics using specuum acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        private void measSpecHarms(AcquisitionInfo acqInfo)
        {	
            double[] harms = new double[m_Inputs.MaxHarmNum];
            double vsaFreq = m_Inputs.VsaCenterFreq;
            bool overload = false;
            double specStartFreq = 0.0;
            double specFreqDelta = 0.0;
            // The initial length of 53 is replaced by the bin count from the receiver before the
            // first read.
            double[] specData = new double[53];

            if (m_Inputs.VsaOffsetFreq != 0)
            {
                vsaFreq = m_Inputs.VsaCenterFreq + m_Inputs.VsaOffsetFreq;
            }
            m_Receiver.SaveAcquisitionStates();

            int resultBins= SetupSpectrumAcquisition(acqInfo);

            for (int harmNum = 0; harmNum < m_Inputs.MaxHarmNum; harmNum++)
            {
                bool saturated = false;

                m_Receiver.SetTestFreq(vsaFreq * (harmNum+1), 0, false);

                System.Array.Resize<double>(ref specData, resultBins);
                ReadPowerSpectrum(ref specData, ref saturated, ref specStartFreq,
                              ref specFreqDelta);
                // Each harmonic is the peak bin of its spectrum. Max throws
                // InvalidOperationException on an empty array, so resultBins must be positive.
                harms[harmNum] = specData.Max();

                if(saturated)
                {
                    overload = true;
                }
            }

            m_Receiver.RecallAcquisitionStates();
            m_Outputs.SetHarmData(harms);
            m_Outputs.SetHarmOverload(overload);
        }

        /// <summary>
        /// This method measures power of sepcific harmonics using FFT acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        private void measFftHarms(AcquisitionInfo acqInfo)
        {

            double[] harms = new double[m_Inputs.MaxHarmNum];
            double vsaFreq = m_Inputs.VsaCenterFreq;
            bool overload = false;
            //setup fft parameters to call dsp fft.
            HADS.SigAcq.RxChannleFilterSetting filterSetting;

            if (m_Inputs.VsaOffsetFreq != 0)
            {
                vsaFreq = m_Inputs.VsaCenterFreq + m_Inputs.VsaOffsetFreq;
            }

            m_Receiver.SaveAcquisitionStates();

            SetupFFTAcquisition(acqInfo, 0);

            ChannelInfo channel = acqInfo.Channels[0];

            // Each harmonic retunes the receiver and takes a new FFT capture, computed around the
            // new center at offset 0.
            for (int harmCount = 0; harmCount < m_Inputs.MaxHarmNum; harmCount++)
            {
                bool saturated = false;
                //Additional params if 0, center, ifbw and acqtime are same as existing cust instrum setup.
                m_Receiver.SetTestFreq(vsaFreq * (harmCount + 1), 0, false);
                ReadMagnitudeData(ref saturated, acqInfo.FftLength);
                //Actually FilterBw is reserved already in receiver.
                filterSetting = new HADS.SigAcq.RxChannleFilterSetting(channel.FilterType, channel.FilterBw, channel.FilterAlpha);
                harms[harmCount] = m_Receiver.CalcPowerFromFftData(0, channel.IFBW, filterSetting, acqInfo.FftLength, true);

                if(saturated)
                {
                    overload = true;
                }
            }

            m_Receiver.RecallAcquisitionStates();
            m_Outputs.SetHarmData(harms);
            m_Outputs.SetHarmOverload(overload);
        }
		/// <summary>
        /// This method gets IQ data from Receiver.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        public void GetIqData(AcquisitionInfo acqInfo)
        {
            //Additional params can be received from the basic IQ acquisition: (parameters.filterType, parameters.filterBw, parameters.filterAlpha, params.IFBW, params.AcqTime)

            bool overload = false;

            int acqSize = SetupIQAcquisition(acqInfo, 0);

            // The buffer only grows, so it can be longer than acqSize; the IQAcqPoints output
            // gives the number of valid points.
            if (IQData == null || IQData.Length < acqSize)
            {
                IQData = new double[acqSize];
            }
            // Read data from hardware.
            GetIqData(acqSize, acqInfo.IqUnits, ref IQData, ref overload);
            m_Outputs.SetIQAcqPoints(acqSize);
            m_Outputs.SetIQOverload(overload);
            m_Outputs.SetIQData(IQData);
            return;
        }
        /// <summary>
        /// This method measures power using power acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        public void MeasPout(AcquisitionInfo acqInfo)
        {
            bool overload = false;
            double pout = 0.0;

            SetupPowerAcquisition(acqInfo, 0);
            pout = ReadPower(ref overload);

            //Record the outputs
            m_Outputs.SetPwrData(pout);
            m_Outputs.SetPwrOverload(overload);
        }

        /// <summary>
        /// This method measures power using power acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        public void NFMeasPout(AcquisitionInfo acqInfo)
        {
            bool overload = false;
            double pout = 0.0;

            // This must run before SetupPowerAcquisition, which reads the filter and IFBW fields
            // it rewrites.
            SetupNFParameters(acqInfo, 0);

            SetupPowerAcquisition(acqInfo, 0);

            pout = ReadPower(ref overload);

            //record the outputs
            m_Outputs.SetPwrData(pout);
            m_Outputs.SetPwrOverload(overload);
        }

        /// <summary>
        /// This method measures power spectrum.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        public void MeasurePowerSpectrum(AcquisitionInfo acqInfo)
        {
            bool overload = false;
            double fStart = 0.0;
            double fDelta = 0.0;
            double[] dblData = new double[53];

            int resultBins = SetupSpectrumAcquisition(acqInfo);

            // The offset flag is true only when VsaOffsetFreq is nonzero.
            bool offsetFreqNoTouch = (m_Inputs.VsaOffsetFreq != 0) ? true : false;
            m_Receiver.SetTestFreq(m_Inputs.VsaCenterFreq, m_Inputs.VsaOffsetFreq, offsetFreqNoTouch);
            // The buffer is sized to the bin count the receiver reported for this setup.
            System.Array.Resize<double>(ref dblData, resultBins);
            ReadPowerSpectrum(ref dblData, ref overload, ref fStart, ref fDelta);
            m_Outputs.SetSpecFreqDelta(fDelta);
            m_Outputs.SetSpecFreqStart(fStart);
            m_Outputs.SetSpecOverload(overload);
            m_Outputs.SetSpectrumBins(resultBins);
            m_Outputs.SetSpectrumData(dblData);
        }

        /// <summary>
        /// This method measures power using FFT acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        public void MeasurePowerByHwFft(AcquisitionInfo acqInfo)
        {
            bool overload = false;
            double fftPwr = 0.0;
            int fftLen = acqInfo.FftLength;

            //configure the instrument FFTAcqSetting from the parameter
            SetupFFTAcquisition(acqInfo, 0);

            ChannelInfo channel = acqInfo.Channels[0];

            ReadMagnitudeData(ref overload, fftLen);

            // The raw FFT buffer is reallocated only when the FFT length changes.
            if (RawFftData == null || RawFftData.Length != fftLen)
            {
                RawFftData = new double[fftLen];
            }

            m_Receiver.GetRawFftData(ref RawFftData);

            //setup fft parameters to call dsp fft.
            HADS.SigAcq.RxChannleFilterSetting filterSetting = new HADS.SigAcq.RxChannleFilterSetting(channel.FilterType, channel.FilterBw, channel.FilterAlpha);
            fftPwr = m_Receiver.CalcPowerFromFftData(0, channel.IFBW, filterSetting, acqInfo.FftLength, false);

            m_Outputs.SetFftPwrData(fftPwr);
            m_Outputs.SetActualFftSize(fftLen);
            m_Outputs.SetFftPwrOverload(overload);
            m_Outputs.SetRawFftData(RawFftData);
        }
        #region "UI Support"
        /// <summary>
        /// This method is to preview the settings it will use in a peek way without actually configuring the instruments.
        /// </summary>
        /// <param name="parameters"> parameters </param>
        /// <returns>CompleteEventArgs</returns>
        protected override EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
        {
            // No instrument is touched. The outputs are zero-filled, with arrays of fixed length:
            // 6 ACPR values and flags, 3 harmonics, and 5 IQ and spectrum points.
            double[] acpr = new double[6];
            bool[] overlod = new bool[6];
            double[] harmData = new double[3];
            double[] iqData = new double[5];
            double[] spectrumData = new double[5];
            // This replaces m_Outputs, so a later FireComplete sends these preview values.
            m_Outputs = new CompleteEventArgs();

            m_Outputs.SetTime_SetupVsg(0);
            m_Outputs.SetArbSampleRate(0.0);
            m_Outputs.SetArbRmsValue(0.0);
            m_Outputs.SetTime_SetupVsa(0);
            m_Outputs.SetTime_SetVsaTestFreq(0);
            m_Outputs.SetTime_SetVsgTestFreq(0);
            m_Outputs.SetTime_PowerServo(0);
            m_Outputs.SetPout_ChannelPower(0);
            m_Outputs.SetServoCount(0);
            m_Outputs.SetServoPass(false);
            m_Outputs.SetOverloadInServo(false);
            m_Outputs.SetAcprValue(acpr);
            m_Outputs.SetAcprOverload(overlod);
            m_Outputs.SetTime_AcprMeas(0);
            m_Outputs.SetHarmData(harmData);
            m_Outputs.SetHarmOverload(false);
            m_Outputs.SetPwrData(0);
            m_Outputs.SetPwrOverload(false);
            m_Outputs.SetIQData(iqData);
            m_Outputs.SetIQOverload(false);
            m_Outputs.SetIQAcqPoints(0);
            m_Outputs.SetSpectrumData(spectrumData);
            m_Outputs.SetSpecOverload(false);
            m_Outputs.SetSpectrumBins(0);
            m_Outputs.SetSpecFreqStart(0);
            m_Outputs.SetSpecFreqDelta(0);
            m_Outputs.SetIFFilterType(0);
            return m_Outputs;

        }
        #endregion
        #region <setup acquisition routines>
        /// <summary>
        /// This method setup Receiver for FFT acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        /// <param name="chanIndex"> chanIndex is index of channel from acqinfo to be used.</param>
        private void SetupFFTAcquisition(AcquisitionInfo acqInfo, int chanIndex)
        {
            HADS.SigAcq.FFTAcqSetting fftSetting = new HADS.SigAcq.FFTAcqSetting();
            fftSetting.AcqTime = acqInfo.Channels[chanIndex].AcquistionTime;
            fftSetting.IFBW = acqInfo.Channels[chanIndex].IFBW;
            fftSetting.FFTSize = acqInfo.FftLength;
            fftSetting.FFTWindowShape = acqInfo.FFTWindowShape;
            m_Receiver.ConfigureFFTAcquisition(fftSetting);

        }

        /// <summary>
        /// This method setup Receiver for power acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        /// <param name="chanIndex"> chanIndex is index of channel from acqinfo to be used.</param>
        private void SetupPowerAcquisition(AcquisitionInfo acqInfo, int chanIndex)
        {
            //if the setup procedure is a long operation so only do it if the settings have changed.
            HADS.SigAcq.PwrAcqSetting pwrSetting = new HADS.SigAcq.PwrAcqSetting(new HADS.SigAcq.RxChannleFilterSetting(acqInfo.Channels[chanIndex].FilterType, acqInfo.Channels[chanIndex].FilterBw, acqInfo.Channels[chanIndex].FilterAlpha), acqInfo.Channels[chanIndex].IFBW, acqInfo.Channels[chanIndex].AcquistionTime);
            // With optimization on, the power acquisition is configured only when another
            // algorithm ran last, nothing is cached, or acqInfo differs from the cached clone.
            if (mApplyOptimization)
            {
                if (!ReferenceEquals(PhysicsAlgorithm.m_PreviousAlgorithm, this) || mLastAcqInfo == null || !mLastAcqInfo.Equals(acqInfo))
                {
                    // A clone is cached so later edits to acqInfo, such as SetupNFParameters,
                    // still compare as a change.
                    mLastAcqInfo = (AcquisitionInfo)acqInfo.Clone();
                    m_Receiver.ConfigurePowerAcquisition(pwrSetting);
                }
            }
            else
            {
                // With optimization off the cache is dropped, so the first optimized call
                // afterwards always configures the receiver.
                mLastAcqInfo = null;
                m_Receiver.ConfigurePowerAcquisition(pwrSetting);
            }
        }

        /// <summary>
        /// This method setup Receiver for IQ acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        /// <param name="chanIndex"> chanIndex is index of channel from acqinfo to be used.</param>
        /// <returns> return acquire number. </returns>
        private int SetupIQAcquisition(AcquisitionInfo acqInfo, int chanIndex)
        {
            int acquisitionCount = 0;
            HADS.SigAcq.IQAcqSetting iqSetting = new HADS.SigAcq.IQAcqSetting();
            iqSetting.FilterSetting = new HADS.SigAcq.RxChannleFilterSetting(acqInfo.Channels[chanIndex].FilterType, acqInfo.Channels[chanIndex].FilterBw, acqInfo.Channels[chanIndex].FilterAlpha);
            iqSetting.AcqTime = acqInfo.Channels[chanIndex].AcquistionTime;
            iqSetting.IFBW = acqInfo.Channels[chanIndex].IFBW;
            m_Receiver.ConfigIqAcquisition(iqSetting, ref acquisitionCount);
            return acquisitionCount;
        }

        /// <summary>
        /// This method setup Receiver for spectrum acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        /// <returns> return result bins. </returns>
        private int SetupSpectrumAcquisition(AcquisitionInfo acqInfo)
        {
            HADS.SigAcq.SpecAcqSettings specSetting = new HADS.SigAcq.SpecAcqSettings();
            HADS.SigAcq.SpecAcqAverageSettings avgSetting = new HADS.SigAcq.SpecAcqAverageSettings(acqInfo.SpectrumAvgType, acqInfo.SpectrumAvgTime, acqInfo.SpectrumAvgNum, acqInfo.SpectrumFftOverlap);
            specSetting.RBW = acqInfo.SpectrumRbw;
            specSetting.Span = acqInfo.SpectrumSpan;
            specSetting.FFTWindowShape = acqInfo.FFTWindowShape;
            specSetting.Average = avgSetting;
            int resultBins=0;
            m_Receiver.ConfigSpectrumAcquisition(specSetting, ref resultBins);
            return resultBins;
        }

        /// <summary>
        /// This method setup Receiver for separate acquisition.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        private void ConfigureDefaultAcquisition(AcquisitionInfo acqInfo)
        {
            bool isFftAcq = (acqInfo.AcquisitionMode == AcquisitionMode.Fft);
            bool isPwrAcq = (acqInfo.AcquisitionMode == AcquisitionMode.Power);

            if (isFftAcq)
            {
                SetupFFTAcquisition(acqInfo, 0);
            }
            else if (isPwrAcq)
            {
                SetupPowerAcquisition(acqInfo, 0);
            }
        }

        /// <summary>
        /// This method setup Receiver for noise figure.
        /// </summary>
        /// <param name="acqInfo"> acqinfo includes parameters related to the measurement.</param>
        /// <param name="chanIndex"> chanIndex is index of channel from acqinfo to be used.</param>
        private void SetupNFParameters(AcquisitionInfo acqInfo, int chanIndex)
        {
            //No filter shape and alpha in noise figure mode.
            acqInfo.Channels[chanIndex].FilterAlpha = 0.5;
            acqInfo.Channels[chanIndex].FilterType = ChannelFilterShapeEnum.NoFilter;
            // Noise figure mode drops the channel filter and widens the IF bandwidth to four times
            // the filter bandwidth; for example, 1 MHz becomes 4 MHz. The caller's AcquisitionInfo
            // is changed in place, so the change stays in m_Inputs.
            acqInfo.Channels[chanIndex].IFBW = acqInfo.Channels[chanIndex].FilterBw * 4;


        }
        #endregion

        public override void FireComplete()
        {
            FireComplete(this, m_Outputs);
        }

        private bool SubscribeToTriggerEvents
        {
            get
            {
                bool subscribe = false;
                if (m_Inputs != null)
                {
                    // Subscription follows TriggerSource: any value other than its zero value
                    // subscribes.
                    subscribe = m_Inputs.TriggerSource != 0;
                }
                return subscribe;
            }
        }

        /// <summary>
        /// This method handles the emitted event and associates its own handler or a detected
        /// event, calling its own listeners in turn.
        /// </summary>
        protected void SetupTriggerEventDelegates(bool connectDelegates)
        {
            // Assigning null disconnects this instance's handlers from the receiver.
            if (connectDelegates)
            {
                m_Receiver.FireTriggerMethod = m_FireTriggerDelegate;
                m_Receiver.FireWaitForTriggerMethod = m_FireWaitForTriggerDelegate;
                m_Receiver.FireWaitingToArmTriggerMethod = m_FireWaitingToArmTriggerDelegate;
            }
            else
            {
                m_Receiver.FireTriggerMethod = null;
                m_Receiver.FireWaitForTriggerMethod = null;
                m_Receiver.FireWaitingToArmTriggerMethod = null;
            }
        }

        /// <summary>
        /// Informs the IPhysicsStatusReporter that the trigger system is waiting for a trigger to occur.
        /// </summary>
        protected void OnWaitingForTrigger(object sender, object args)
        {
            if (m_StatusReporter != null)
            {
                WaitForTriggerEventArgs eventArgs = args as WaitForTriggerEventArgs;
                m_StatusReporter.SetWaitingForTrigger(eventArgs.WaitForTriggerState);
            }
        }

        protected void AddEventHandlers()
        {
            // The handler is registered under the current request's Guid, so the Guid filter in
            // FireWaitForTrigger passes it.
            AddWaitForTriggerEventHandler(m_waitForTriggerHandler, m_Inputs.Guid);
        }

        protected void RemoveEventHandlers()
        {
            // Removal is skipped when no wait-for-trigger handler was ever added.
            if (m_WaitForTriggerEventsHashtable != null)
            {
                RemoveWaitForTriggerEventHandler(m_waitForTriggerHandler, m_Inputs.Guid);
            }
        }

        /// <summary>
        /// This method configures powerserver for packet license operation.
        /// </summary>
        protected void RunPacketLicense()
        {
            try
            {
                PacketLicenseActives actionType = m_Inputs.PacketLicenseActives;

                switch (actionType)
                {
                    case PacketLicenseActives.LockSlot:
                        {
                            m_Source.LockSlot(m_Inputs.SlotIndex);
                        }
                        break;
                    case PacketLicenseActives.ReadSlot:
                        {
                            // The "none" defaults are never seen: out arguments must be assigned
                            // by ReadSlot before it returns.
                            ushort slotIndex;
                            string waveformIdentifier = "none";
                            string fileName = "none";
                            string description = "none";
                            string notes = "none";

                            slotIndex = m_Inputs.SlotIndex;

                            m_Source.ReadSlot(slotIndex, out waveformIdentifier, out fileName, out description, out notes);

                            PacketLicenseInfo info = new PacketLicenseInfo(slotIndex, waveformIdentifier, fileName, description, notes);
                            m_Outputs.SetPacketLicenseInfo(info);
                        }
                        break;
                    case PacketLicenseActives.RestoreSlot:
                        {
                            m_Source.RestoreSlot(m_Inputs.SlotIndex, m_Inputs.DrectoryName);
                        }
                        break;
                    case PacketLicenseActives.UpdateSlot:
                        {
                            m_Source.UpdateSlot(m_Inputs.SlotIndex, m_Inputs.FileName, m_Inputs.WaveformIdentifier);
                        }
                        break;
                    case PacketLicenseActives.SummarySlot:
                        {

                            m_Outputs.SetSummary(m_Source.Summary());
                        }
                        break;
                }                
            }
            catch (Exception ex)
            {
                // Packet license failures are only traced. They are not added to the error
                // information returned with the outputs.
                string errMsg = string.Format("Error duing packet license operation: {0}", ex.Message);
                PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, errMsg);
            }
        }


        private void SetValue(string key, string value)
        {
            try
            {
                // The key must be "SOURCE name" or "RECEIVER name", separated by exactly one
                // space, with the prefix matched case-insensitively. Any other shape, including a
                // double space, is ignored, and exceptions are discarded.
                string[] keyPair = key.Split(' ');
                if (keyPair.Length == 2)
                {
                    if (String.Compare(keyPair[0], "SOURCE", StringComparison.InvariantCultureIgnoreCase) == 0)
                        m_Source.SetValue(keyPair[1], value);
                    else if (String.Compare(keyPair[0], "RECEIVER", StringComparison.InvariantCultureIgnoreCase) == 0)
                        m_Receiver.SetValue(keyPair[1], value);
                }
            }
            catch
            {
            }
        }

        private string GetValue(string key)
        {
            // Returns string.Empty when the key is malformed, the prefix is unknown or the lookup
            // throws.
            string ret = string.Empty;
            try
            {
                string[] keyPair = key.Split(' ');
                if (keyPair.Length == 2)
                {
                    if (String.Compare(keyPair[0], "SOURCE", StringComparison.InvariantCultureIgnoreCase) == 0)
                        ret = m_Source.GetValue(keyPair[1]);
                    else if (String.Compare(keyPair[0], "RECEIVER", StringComparison.InvariantCultureIgnoreCase) == 0)
                        ret = m_Receiver.GetValue(keyPair[1]);
                }
            }
            catch
            {
            }

            return ret;
        }

        /// <summary>
        /// This static method can be called by the PhysicsServer to clear the cached information about the 
        /// last PowerServo algorithm executed and the acquisition info used for this operation.
        /// </summary>
        public static void ClearPreviousAlgorithmAndAcqInfo()
        {
            // After this, the next SetupVsa and SetupPowerAcquisition calls configure the receiver
            // in full, because no instance matches the previous algorithm.
            PhysicsAlgorithm.m_PreviousAlgorithm = null;
            mLastAcqInfo = null;
        }

        #region IPowerServoEventsAlgorithm Members
        /// <summary>
        /// Adds CompleteEventHandlers to the callback table.
        /// </summary>
        /// <param name="handler">Reference to CompleteEventHandler</param>
        /// <param name="guid">Guid</param>
        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }
            // The table is keyed by delegate, so adding an equal delegate again is ignored and
            // keeps its first guid.
            if (!m_CompleteEventsHashtable.ContainsKey(handler))
            {
                m_CompleteEventsHashtable.Add(handler, guid);
                // Crossing the limit is only traced; handlers are never rejected.
                if (m_CompleteEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes CompleteEventHandlers from the callback table.
        /// </summary>
        /// <param name="handler">Reference to CompleteEventHandler</param>
        /// <param name="guid">Guid</param>
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_CompleteEventsHashtable != null)
            {
                m_CompleteEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Fires CompleteEventHandlers to their callbacks.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">CompleteEventArgs</param>
        public void FireComplete(object sender, object args)
        {
            // The null check runs before locking, so nothing is fired until the first handler is
            // added.
            if (m_CompleteEventsHashtable == null)
            {
                return;
            }

            Monitor.Enter(this);

            var args1 = args as PhysicsResultEventArgs;
            if (args1 != null)
            {
                // An empty RequestID is filled from CurrentRequestID before any subscriber sees
                // the args.
                if (args1.RequestID == Guid.Empty)
                {
                    args1.SetRequestID(CurrentRequestID);
                }
            }
            // The args are cast to CompleteEventArgs without a check, so this path expects that
            // type.
            if (m_Inputs.MultiThreadEnable)
            {
                (args as CompleteEventArgs).SetMultiThreadCompleteEvent(true);
            }

            IEnumerator enumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();
            var enumeratorbackup = new ArrayList();

            // We use a back up enumerator because of potential problems with removing handlers from hashes while enumerating over their keys.
            while (enumerator.MoveNext())
            {
                enumeratorbackup.Add(enumerator.Current);
            }
            enumerator = enumeratorbackup.GetEnumerator();

            while (enumerator.MoveNext())
            {
                CompleteEventHandler handler = null;

                try
                {
                    handler = (CompleteEventHandler)enumerator.Current;
                    Guid guid = (Guid)m_CompleteEventsHashtable[handler];

                    // Only handlers registered with the current request's Guid are called, unless
                    // the filter level is Unfiltered.
                    if (EventFilterLevel == EventFilterLevel.Unfiltered || guid == m_Inputs.Guid)
                    {
                        // Remote proxies are invoked asynchronously, so a slow remote client does
                        // not block the lock. Local handlers run synchronously while the lock on
                        // this instance is held.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, CompleteCallback, null);
                        }
                        else
                        {
                            handler(this, args);
                        }
                    }
                }
                catch (Exception e) // Get rid of the clients that Disconnect
                {
                    PhysicsTrace.TraceException("PowerServoAlgorithm.FireComplete()", e);
                    // A handler is removed only on a SocketException or a null handler. Other
                    // exceptions leave it registered.
                    if (handler == null || e is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(handler);
                    }
                }
            }
            Monitor.Exit(this);
        }
        
        /// <summary>
        /// Invokes CompleteEventHandlers.
        /// </summary>
        /// <param name="result">Async result object</param>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler caller = null;
            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult ar =
                        (System.Runtime.Remoting.Messaging.AsyncResult)result;
                caller = (CompleteEventHandler)ar.AsyncDelegate;
                // EndInvoke surfaces any exception the remote handler threw.
                caller.EndInvoke(ar);
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException("PowerServoAlgorithm.CompleteCallback()", e);
                // Removal takes the same lock as Fire and Add, because this callback runs on
                // another thread.
                if (caller == null || e is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_CompleteEventsHashtable.Remove(caller);
                }
            }
        }

        /// <summary>
        /// Adds WaitForTriggerEventHandlers to the callback table.
        /// </summary>
        /// <param name="handler">Reference to WaitForTriggerEventHandler</param>
        /// <param name="guid">Guid</param>
        public void AddWaitForTriggerEventHandler(Agilent.Physics.WaitForTriggerEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_WaitForTriggerEventsHashtable == null)
            {
                m_WaitForTriggerEventsHashtable = new Hashtable();
            }
            if (!m_WaitForTriggerEventsHashtable.ContainsKey(handler))
            {
                m_WaitForTriggerEventsHashtable.Add(handler, guid);
                if (m_WaitForTriggerEventsHashtable.Count > 300)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.AddWaitForTriggerEventHandler() - Number of event handlers > 300, memory problems possible");
                }
                // Handlers sharing this guid are counted over the whole table, and more than 10 is
                // only traced.
                int specificInstanceOfDelegate = 0;
                foreach (object value in m_WaitForTriggerEventsHashtable.Values)
                {
                    if ((Guid)value == guid)
                    {
                        specificInstanceOfDelegate += 1;
                    }
                }
                if (specificInstanceOfDelegate > 10)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.AddWaitForTriggerEventHandler() - Number of event handlers for specific instance of request > 10, memory problems possible");
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes WaitForTriggerEventHandlers from the callback table.
        /// </summary>
        /// <param name="handler">Reference to TriggeredEventHandler</param>
        /// <param name="guid">Guid</param>
        public void RemoveWaitForTriggerEventHandler(Agilent.Physics.WaitForTriggerEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_WaitForTriggerEventsHashtable != null)
            {
                m_WaitForTriggerEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Fires WaitForTriggerEventHandlers to their callbacks.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">WaitForTriggerEventArgs</param>
        public void FireWaitForTrigger(object sender, object args)
        {
            if (m_WaitForTriggerEventsHashtable == null)
            {
                return;
            }

            Monitor.Enter(this);
            var args1 = args as PhysicsResultEventArgs;
            if (args1 != null)
            {
                if (args1.RequestID == Guid.Empty)
                {
                    args1.SetRequestID(CurrentRequestID);
                }
            }
            IEnumerator enumerator = m_WaitForTriggerEventsHashtable.Keys.GetEnumerator();
            var enumeratorbackup = new ArrayList();

            // We use a back up enumerator because of potential problems with removing handlers from hashes while enumerating over their keys.
            while (enumerator.MoveNext())
            {
                enumeratorbackup.Add(enumerator.Current);
            }
            enumerator = enumeratorbackup.GetEnumerator();

            while (enumerator.MoveNext())
            {
                WaitForTriggerEventHandler handler = null;
                try
                {
                    handler = (WaitForTriggerEventHandler)enumerator.Current;
                    Guid guid = (Guid)m_WaitForTriggerEventsHashtable[handler];

                    // Same Guid filter as FireComplete.
                    if (EventFilterLevel == EventFilterLevel.Unfiltered || guid == m_Inputs.Guid)
                    {
                        // Remote proxies are called asynchronously; local handlers run under the
                        // lock.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, WaitForTriggerCallback, null);
                        }
                        else
                        {
                            handler(this, args);
                        }
                    }
                }

                catch (Exception e) // Get rid of the clients that Disconnect
                {
                    PhysicsTrace.TraceException("PowerServoAlgorithm.FireWaitForTrigger()", e);
                    if (handler == null || e is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.FireWaitForTrigger() - Client disconnected, removing from hashtable");
                        m_WaitForTriggerEventsHashtable.Remove(handler);
                    }
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Invokes WaitForTriggerEventHandlers.
        /// </summary>
        /// <param name="result">Async result object</param>
        public void WaitForTriggerCallback(IAsyncResult result)
        {
            Agilent.Physics.WaitForTriggerEventHandler caller = null;

            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult ar =
                        (System.Runtime.Remoting.Messaging.AsyncResult)result;
                caller = (Agilent.Physics.WaitForTriggerEventHandler)ar.AsyncDelegate;
                caller.EndInvoke(ar);
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException("PowerServoAlgorithm.WaitForTriggerCallback()", e);
                if (caller == null || e is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.WaitForTriggerCallback() - Client disconnected, removing from hashtable");
                    // Removal is locked because the callback runs on a pool thread.
                    lock (this) m_WaitForTriggerEventsHashtable.Remove(caller);
                }
            }
        }

        /// <summary>
        /// Adds TriggeredEventHandlers to the callback table.
        /// </summary>
        /// <param name="handler">Reference to TriggeredEventHandler</param>
        /// <param name="guid">Guid</param>
        public void AddTriggeredEventHandler(EventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_TriggeredEventsHashtable == null)
            {
                m_TriggeredEventsHashtable = new Hashtable();
            }
            if (!m_TriggeredEventsHashtable.ContainsKey(handler))
            {
                m_TriggeredEventsHashtable.Add(handler, guid);
                if (m_TriggeredEventsHashtable.Count > 300)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.AddTriggeredEventHandler() - Number of event handlers > 300, memory problems possible");
                }
                // The per-guid count is traced above 10 but never enforced.
                int specificInstanceOfDelegate = 0;
                foreach (object value in m_TriggeredEventsHashtable.Values)
                {
                    if ((Guid)value == guid)
                    {
                        specificInstanceOfDelegate += 1;
                    }
                }
                if (specificInstanceOfDelegate > 10)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.AddTriggeredEventHandler() - Number of event handlers for specific instance of request > 10, memory problems possible");
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes TriggeredEventHandlers from the callback table.
        /// </summary>
        /// <param name="handler">Reference to TriggeredEventHandler</param>
        /// <param name="guid">Guid</param>
        public void RemoveTriggeredEventHandler(EventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_TriggeredEventsHashtable != null)
            {
                m_TriggeredEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Fires TriggeredEventHandlers to their callbacks.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">TriggeredEventArgs</param>
        public void FireTriggered(object sender, EventArgs args)
        {
            if (m_TriggeredEventsHashtable == null)
            {
                return;
            }

            Monitor.Enter(this);

            var args1 = args as PhysicsResultEventArgs;
            if (args1 != null)
            {
                if (args1.RequestID == Guid.Empty)
                {
                    args1.SetRequestID(CurrentRequestID);
                }
            }

            IEnumerator enumerator = m_TriggeredEventsHashtable.Keys.GetEnumerator();
            var enumeratorbackup = new ArrayList();

            // We use a back up enumerator because of potential problems with removing handlers from hashes while enumerating over their keys.
            while (enumerator.MoveNext())
            {
                enumeratorbackup.Add(enumerator.Current);
            }
            enumerator = enumeratorbackup.GetEnumerator();

            while (enumerator.MoveNext())
            {
                EventHandler handler = null;
                try
                {
                    handler = (EventHandler)enumerator.Current;
                    Guid guid = (Guid)m_TriggeredEventsHashtable[handler];

                    // Same Guid filter as the other events.
                    if (EventFilterLevel == EventFilterLevel.Unfiltered || guid == m_Inputs.Guid)
                    {
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, TriggeredCallback, null);
                        }
                        else
                        {
                            handler(this, args);
                        }
                    }
                }

                catch (Exception e) // Get rid of the clients that Disconnect
                {
                    PhysicsTrace.TraceException("PowerServoAlgorithm.FireTriggered()", e);
                    if (handler == null || e is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.FireTriggered() - Client disconnected, removing from hashtable");
                        m_TriggeredEventsHashtable.Remove(handler);
                    }
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Invokes TriggeredEventHandlers.
        /// </summary>
        /// <param name="result">Async result object</param>
        public void TriggeredCallback(IAsyncResult result)
        {
            EventHandler caller = null;
            
            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult ar =
                        (System.Runtime.Remoting.Messaging.AsyncResult)result;
                caller = (EventHandler)ar.AsyncDelegate;
                caller.EndInvoke(ar);
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException("PowerServoAlgorithm.TriggeredCallback()", e);
                if (caller == null || e is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.TriggeredCallback() - Client disconnected, removing from hashtable");
                    // Removal is locked because the callback runs on a pool thread.
                    lock (this) m_TriggeredEventsHashtable.Remove(caller);
                }
            }
        }

        /// <summary>
        /// Adds WaitingToArmTriggerEventHandlers to the callback table.
        /// </summary>
        /// <param name="handler">Reference to WaitingToArmTriggerEventHandler</param>
        /// <param name="guid">Guid</param>
        public void AddWaitingToArmTriggerEventHandler(Agilent.Physics.WaitingToArmTriggerEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_WaitingToArmTriggerEventsHashtable == null)
            {
                m_WaitingToArmTriggerEventsHashtable = new Hashtable();
            }
            if (!m_WaitingToArmTriggerEventsHashtable.ContainsKey(handler))
            {
                m_WaitingToArmTriggerEventsHashtable.Add(handler, guid);
                if (m_WaitingToArmTriggerEventsHashtable.Count > 300)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.AddWaitingToArmTriggerEventHandler() - Number of event handlers > 300, memory problems possible");
                }
                // The per-guid count is traced above 10 but never enforced.
                int specificInstanceOfDelegate = 0;
                foreach (object value in m_WaitingToArmTriggerEventsHashtable.Values)
                {
                    if ((Guid)value == guid)
                    {
                        specificInstanceOfDelegate += 1;
                    }
                }
                if (specificInstanceOfDelegate > 10)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.AddWaitingToArmTriggerEventHandler() - Number of event handlers for specific instance of request > 10, memory problems possible");
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes WaitingToArmTriggerEventHandlers from the callback table.
        /// </summary>
        /// <param name="handler">Reference to WaitingToArmTriggerEventHandler</param>
        /// <param name="guid">Guid</param>
        public void RemoveWaitingToArmTriggerEventHandler(Agilent.Physics.WaitingToArmTriggerEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_WaitingToArmTriggerEventsHashtable != null)
            {
                m_WaitingToArmTriggerEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Fires WaitingToArmTriggerEventHandlers to their callbacks.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">WaitingToArmTriggerEventArgs</param>
        public void FireWaitingToArmTrigger(object sender, object args)
        {
            if (m_WaitingToArmTriggerEventsHashtable == null)
            {
                return;
            }

            Monitor.Enter(this);

            var args1 = args as PhysicsResultEventArgs;
            if (args1 != null)
            {
                if (args1.RequestID == Guid.Empty)
                {
                    args1.SetRequestID(CurrentRequestID);
                }
            }

            IEnumerator enumerator = m_WaitingToArmTriggerEventsHashtable.Keys.GetEnumerator();
            var enumeratorbackup = new ArrayList();

            // We use a back up enumerator because of potential problems with removing handlers from hashes while enumerating over their keys.
            while (enumerator.MoveNext())
            {
                enumeratorbackup.Add(enumerator.Current);
            }
            enumerator = enumeratorbackup.GetEnumerator();

            while (enumerator.MoveNext())
            {
                WaitingToArmTriggerEventHandler handler = null;
                try
                {
                    handler = (WaitingToArmTriggerEventHandler)enumerator.Current;
                    Guid guid = (Guid)m_WaitingToArmTriggerEventsHashtable[handler];

                    // Same Guid filter as the other events.
                    if (EventFilterLevel == EventFilterLevel.Unfiltered || guid == m_Inputs.Guid)
                    {
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, WaitingToArmTriggerCallback, null);
                        }
                        else
                        {
                            handler(this, args);
                        }
                    }
                }

                catch (Exception e) // Get rid of the clients that Disconnect
                {
					PhysicsTrace.TraceException("PowerServoAlgorithm.FireWaitingToArmTrigger()", e);
                    if (handler == null || e is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PowerServoAlgorithm.FireWaitingToArmTrigger() - Client disconnected, removing from hashtable");
                        m_WaitingToArmTriggerEventsHashtable.Remove(handler);
                    }
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Invokes WaitingToArmTriggerEventHandlers.
        /// </summary>
        /// <param name="result">Async result object</param>
        public void WaitingToArmTriggerCallback(IAsyncResult result)
        {
            Agilent.Physics.WaitingToArmTriggerEventHandler caller = null;
			try 
			{
            System.Runtime.Remoting.Messaging.AsyncResult ar =
                   (System.Runtime.Remoting.Messaging.AsyncResult)result;
            caller = (Agilent.Physics.WaitingToArmTriggerEventHandler)ar.AsyncDelegate;
            caller.EndInvoke(ar);
			}
			catch(Exception e)
			{
				PhysicsTrace.TraceException("PowerServoAlgorithm.WaitingToArmTriggerCallback()", e);
                if (caller == null || e is System.Net.Sockets.SocketException)
				{
					PhysicsTrace.Trace(TraceEventType.Critical,"PowerServoAlgorithm.WaitingToArmTriggerCallback() - Client disconnected, removing from hashtable");
                    // Removal is locked because the callback runs on a pool thread.
                    lock (this) m_WaitingToArmTriggerEventsHashtable.Remove(caller);
				}
			}
        }

        #endregion
    }
}
