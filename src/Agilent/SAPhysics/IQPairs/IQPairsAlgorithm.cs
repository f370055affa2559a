/*
 * Runs a fixed-tuned IQ acquisition request on a local or virtual receiver and publishes the
 * results to subscribed clients. Execute calls Setup, Arm and CompleteAcquisition in that order.
 * Setup clones and adjusts the request, gets the sample period, bandwidth and point count from a
 * receiver preview, sizes the output buffers and returns an acquisition ID. Arm starts the
 * hardware. CompleteAcquisition checks the trigger, then either retrieves IQ or ADC data or
 * streams a deep capture to disk, and fills FixedTunedOutputs. These steps share state through
 * instance fields, so each step relies on the fields the earlier ones set. Client callbacks are
 * stored in four hashtables that map each delegate to a Guid filter. Complete events can be split
 * into chunks for remote listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Threading;
using Agilent.Physics;
using HADS;
using HADS.SigAcq;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.SAPhysics.CapturePlayback;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.DSPSignal;
using Agilent.SAPhysics.ResourceLock;
using Agilent.SAPhysics;
using Agilent.SAPhysics.PowerRanging;
using Agilent.ObtPhysics.ModuleDriver;
using System.Management;
using Agilent.Physics.Logging;
using Agilent.ObtPhysics;

namespace Agilent.SAPhysics.IQPairs
{
    /// <summary>
    /// Acts as both the measurement algorithm and the event publisher for waiting-to-arm,
    /// wait-for-trigger, triggered and complete notifications. The receiver calls back into the
    /// Fire methods through delegates handed over in SetupTriggerEventDelegates.
    /// </summary>
    public class IQPairsAlgorithm : PhysicsBaseMeasurementAlgorithm,IIQPairsEventsAlgorithm2, IIQPairsEventsAlgorithm
    {
        /// <summary>
        /// The adjusted copy of the current request, built by GetInputParameters and changed in
        /// place by AdjustInputParameters. Almost every step and property reads it, so it must be
        /// set by Setup before Arm or CompleteAcquisition run.
        /// </summary>
        protected FixedTunedAcquisitionParameters m_Inputs;
        #region Fields
        /// <summary>
        /// IQ data target, given to m_SacqIQResult by SetupResultBuffers and backed by the output
        /// buffer or client buffers that SetupDataBuffers assigns.
        /// </summary>
        protected IQSignal m_IQSignal;
        protected ADCSignal m_ADCSignal;
        protected SegmentedMemoryPool<Double> m_SegmentedMemoryPoolDouble;
        protected SegmentedMemoryPool<Int32> m_SegmentedMemoryPoolInt;
        protected double[] m_FixedTunedOutputBufferDouble;
        protected float[] m_FixedTunedOutputBufferFloat;
        /// <summary>
        /// Resolved values from the receiver preview or the retrieved result. They persist between
        /// requests, so a Setup that skips SyncWithInputs reuses the previous request's values.
        /// </summary>
        protected int m_ActualNumberOfPoints;
        protected double m_ActualAcquisitionTime;
        /// <summary>
        /// Resolved sample period in seconds. It is also the factor in the (points - 1) x period
        /// acquisition time formula.
        /// </summary>
        protected double m_ActualSamplePeriod;
        protected double m_ActualIfBandwidth;
        protected double m_ActualPrefilterBandwidth;
        private SacqIQResult m_SacqIQResult;
        private SacqADCResult m_SacqADCResult;
        private CompleteEventArgs m_IQOutputs;
        private FixedTunedAcquisitionEventArgs m_FixedTunedOutputs;
        /// <summary>
        /// Reused staging arrays for chunked complete events. Each is allocated once at ChunkSize
        /// or ChunkSizeFloat and overwritten for every chunk.
        /// </summary>
        private double[] m_ChunkBuffer;
        private float[] m_ChunkBufferFloat;
        /// <summary>
        /// Created once in the constructor so the same delegate instances are handed to the
        /// receiver on every setup.
        /// </summary>
        private FireWaitForTriggerDelegate m_FireWaitForTriggerDelegate;
        private FireTriggerDelegate m_FireTriggerDelegate;
        private FireWaitingToArmTriggerDelegate m_FireWaitingToArmTriggerDelegate;
        /// <summary>
        /// Deep capture read buffer, allocated on first use with two floats per point for
        /// MAX_READ_LENGTH points and kept for later captures.
        /// </summary>
        private float[] m_DeepCaptureBufferFloat;
        /// <summary>
        /// Maximum number of points requested from the receiver per deep capture read.
        /// </summary>
        private const int MAX_READ_LENGTH = 2097152;
        /// <summary>
        /// Sync route settings last sent to the chassis. They are compared against each new request
        /// so the MIMO setup is redone only when something differs.
        /// </summary>
        Agilent.Physics.SyncConfig m_CurrentSyncRoute;
        int[] m_CurrentSyncRouteConnectedModules;
        Agilent.Physics.SyncRouteGroup m_CurrentSyncRouteGroup;
        
        /// <summary>
        /// Deep capture file numbering state. repeat becomes true once ten matching files are found
        /// and is never cleared in this class; after that, lastNumber cycles the file number
        /// through 1 to 10.
        /// </summary>
        bool repeat;
        int lastNumber;

        /// <summary>
        /// Each table maps a client delegate to the Guid it registered with. The Guid decides
        /// whether the delegate is called when event filtering is not Low.
        /// </summary>
        Hashtable m_WaitingToArmTriggerEventsHashtable;
        Hashtable m_WaitForTriggerEventsHashtable;
        Hashtable m_TriggeredEventsHashtable;
        Hashtable m_CompleteEventsHashtable;
        /// <summary>
        /// Signalled by CompleteCallback so FireComplete and the chunk senders can wait for one
        /// asynchronous complete call to finish before sending the next.
        /// </summary>
        AutoResetEvent m_AutoResetEvent;
        #endregion fields

        /// <summary>
        /// Builds the reusable result objects, memory pools and signals once. Later acquisitions
        /// refill these objects rather than replacing them, except the ADC signal, which
        /// SetupDataBuffers recreates in ADC direct mode.
        /// </summary>
        public IQPairsAlgorithm(PhysicsServer server)
            : base(server)
        {
            m_FireWaitForTriggerDelegate = new FireWaitForTriggerDelegate(FireWaitForTrigger);
            m_FireTriggerDelegate = new FireTriggerDelegate(FireTriggered);
            m_FireWaitingToArmTriggerDelegate = new FireWaitingToArmTriggerDelegate(FireWaitingToArmTrigger);
            // m_waitForTriggerHandler is registered by AddEventHandlers on each setup so this
            // algorithm itself hears wait-for-trigger changes and forwards them to the status
            // reporter.
            m_waitForTriggerHandler = new WaitForTriggerEventHandler(OnWaitingForTrigger);

            m_IQOutputs = new CompleteEventArgs();
            // FixedTunedOutputs wraps m_IQOutputs, so the setters on the wrapper fill the same
            // CompleteEventArgs that FireComplete sends.
            m_FixedTunedOutputs = new FixedTunedAcquisitionEventArgs(m_IQOutputs);

            m_SacqIQResult = new SacqIQResult();
            m_SacqADCResult = new SacqADCResult();
            m_SegmentedMemoryPoolDouble = new SegmentedMemoryPool<Double>(MemoryManager.ArrayManagerDouble);
            m_SegmentedMemoryPoolInt = new SegmentedMemoryPool<Int32>(MemoryManager.ArrayManagerInt);
            // Both signals draw on the pools, so IQ and ADC data use the segmented memory managers
            // rather than separate arrays.
            m_IQSignal = new IQSignal(m_SegmentedMemoryPoolDouble);
            m_ADCSignal = new ADCSignal(m_SegmentedMemoryPoolInt);            

        }

        #region Propeties

        protected FixedTunedAcquisitionEventArgs FixedTunedOutputs
        {
            get { return m_FixedTunedOutputs; }
        }

        protected virtual IQSignal IQSignal
        {
            get { return m_IQSignal; }
            set { m_IQSignal = value; }
        }

        protected virtual ADCSignal ADCSignal
        {
            get { return m_ADCSignal; }
            set { m_ADCSignal = value; }
        }

        protected virtual Double[] FixedTunedOutputBufferDouble
        {
            get { return m_FixedTunedOutputBufferDouble; }
            set { m_FixedTunedOutputBufferDouble = value; }
        }

        protected virtual float[] FixedTunedOutputBufferFloat
        {
            get { return m_FixedTunedOutputBufferFloat; }
            set { m_FixedTunedOutputBufferFloat = value; }
        }

        /// <summary>
        /// True only when a receiver has been chosen and it reports simulation. FireComplete uses
        /// this to decide whether an error result is sent whole.
        /// </summary>
        protected bool SimulatedHardware
        {
            get
            {
                bool simulate = false;
                if (m_Receiver != null)
                {
                    simulate = m_Receiver.IsSimulation;
                }

                return simulate;
            }
        }

        /// <summary>
        /// Set-up-only requests configure the hardware without arming it or retrieving data. Arm
        /// and CompleteAcquisition both branch on this flag.
        /// </summary>
        protected bool HardwareSetupOnly
        {
            get
            {
                bool hardwareSetupOnly = false;
                if (m_Inputs != null)
                {
                    hardwareSetupOnly = m_Inputs.SetupOnly;
                }

                return hardwareSetupOnly;
            }
        }

        /// <summary>
        /// List sweep counts as enabled only when the request carries at least one HWAccListIQ
        /// element. An empty array counts the same as null.
        /// </summary>
        protected bool ListSweepEnabled
        {
            get
            {
                bool hwAccListIQ = false;
                if (m_Inputs != null)
                {
                    hwAccListIQ = ((m_Inputs.HWAccListIQConfig != null) && (m_Inputs.HWAccListIQConfig.Length > 0));
                }
                return hwAccListIQ;
            }
        }

        protected bool AdcDirectEnabled
        {
            get
            {
                bool adcDirect = false;
                if (m_Inputs != null)
                {
                    adcDirect = m_Inputs.ADCDirect;
                }
                return adcDirect;
            }
        }

        protected bool DeepCaptureEnabled
        {
            get
            {
                bool deepCapture = false;
                if (m_Inputs != null)
                {
                    deepCapture = m_Inputs.DeepCapture;
                }
                return deepCapture;
            }
        }

        /// <summary>
        /// Reports external amplitude corrections only for a ModularFrontEndSetup with at least one
        /// correction ID. Any other front-end type yields false.
        /// </summary>
        public bool ExternalAmplitudeCorrectionsEnabled
        {
            get
            {
                bool externalAmplitudeCorrections = false;
                ModularFrontEndSetup fes = m_Inputs.FrontEndSetup as ModularFrontEndSetup;
                if (fes != null)
                {
                    externalAmplitudeCorrections = (fes.ExtAmpCorIDs != null && fes.ExtAmpCorIDs.Length > 0);
                }
                return externalAmplitudeCorrections;
            }
        }

        /// <summary>
        /// Trigger events go to clients when a trigger source is set or a list sweep is running.
        /// SyncWithInputs uses this to connect or clear the receiver's fire delegates.
        /// </summary>
        private bool SubscribeToTriggerEvents
        {
            get
            {
                bool subscribeToTrigEvents = false;
                if (m_Inputs != null)
                {
                    subscribeToTrigEvents = ((m_Inputs.TriggerSource != TriggerSource.None) || ListSweepEnabled);
                }
                return subscribeToTrigEvents;
            }
        }
        #endregion Properties

        #region Physics Required Methods
        /// <summary>
        /// Lights the physics access LED when the hardware provides that control, then runs the
        /// three acquisition stages in order.
        /// </summary>
        public override void Execute(IPhysicsParameters parameters)
        {
            if (HardwareFactory.Instance.HardwareManager.PimLedControl != null)
                HardwareFactory.Instance.HardwareManager.PimLedControl.SetPhysicsAccessLed();

            int acquisitionID = Setup(parameters);

            // An acquisition ID of 0 means Setup failed. The outputs are reset to zero points,
            // with an empty array only for the requested format and null for the other, and Arm
            // and CompleteAcquisition are skipped.
            if (acquisitionID == 0)
            {
                m_IQOutputs.setAcquisitionPoints(0);
                m_IQOutputs.setActualAcqTime(0);
                m_IQOutputs.setData(((IQPairsParameters)parameters).DataFormat == DataFormat.Complex64 ? new double[0] : null);
                m_IQOutputs.setDataFloat(((IQPairsParameters)parameters).DataFormat == DataFormat.Complex32 ? new float[0] : null);
                return;
            }

            Arm(acquisitionID);

            CompleteAcquisition(parameters, acquisitionID);
        }

        /// <summary>
        /// Predicts receiver settings without acquiring. It fills a fresh event args object so the
        /// shared FixedTunedOutputs of a running acquisition is left alone.
        /// </summary>
        protected override EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
        {
            FixedTunedAcquisitionParameters fixedTunedParams = GetInputParameters(parameters);
            CheckInputs(fixedTunedParams);
            FixedTunedAcquisitionEventArgs fixedTunedArgs = GetPreviewEventArgs(); 
            fixedTunedArgs.setPredictSettings(true);
            fixedTunedArgs.setAcquisitionPoints(0);
            fixedTunedArgs.setActualAcqTime(0);
            fixedTunedArgs.setData(null);
            fixedTunedArgs.setDataFloat(null);

            try
            {
                // Checks the shared trigger port against m_Receiver as left by the last Setup. The
                // preview below picks the real or virtual receiver from the request's own
                // location.
                CheckResourceIsAvailable(fixedTunedParams);

                // preview sacq receiver settings
                var sacqSettings = new SacqResolvedSettings();
                if (fixedTunedParams.DataSourceLocationType == Agilent.Physics.DataSource.LocationType.Local)
                    m_realReceiver.PreviewIQ(fixedTunedParams, ref sacqSettings);
                else
                    m_virtualReceiver.PreviewIQ(fixedTunedParams, ref sacqSettings);

                fixedTunedArgs.setActualIFBW(sacqSettings.IfBandwidth);
                fixedTunedArgs.setSampleInterval(sacqSettings.SamplePeriod);
                fixedTunedArgs.setActualIFType(sacqSettings.IfType);
            }
            catch (Exception ex)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Error, null, ex);
                fixedTunedArgs.setActualPreFilterBW(0);
                fixedTunedArgs.setActualIFBW(0);
                fixedTunedArgs.setSampleInterval(0);
                fixedTunedArgs.setActualIFType(IFTypes.IF1_40p8);
            }

            return fixedTunedArgs.ContainedObject() as EventArgs;
        }
        
        /// <summary>
        /// Reports an arbitrary-sample-rate conflict above 40 MHz IF bandwidth and a missing front
        /// end. Both are reported through ErrorUtil as warning errors.
        /// </summary>
        public void CheckInputs(FixedTunedAcquisitionParameters parameters)
        {
            if (!(parameters.ArbitrarySampleRate) && parameters.IFBW > 40.0e6) { 
                ErrorUtil.InsertAndTraceError(this, 
                    ReportEnumType.WarningError, null, "ArbitrarySampleRate false is not supported when IFBW > 40e6 Hz");
            }

            if (parameters.FrontEndSetup == null)
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.WarningError, null, "FrontEndSetup should not be null");
            }
        }

        protected FixedTunedAcquisitionEventArgs GetPreviewEventArgs()
        {
            return new FixedTunedAcquisitionEventArgs(new CompleteEventArgs());
        }

        #region SetupPXIeChassisForMIMO
        /// <summary>
        /// Asks the chassis to build the MIMO sync configuration for the connected modules.
        /// EtherSync is passed as a flag, and this receiver's zero-based module number is passed
        /// alongside.
        /// </summary>
        private void SetupPXIeChassisForMIMO(FixedTunedAcquisitionParameters m_Inputs)
        {
            int zeroIndexModuleNumber = this.m_Receiver.GetZeroIndexModuleNumber();
            bool useEther = (m_Inputs.SyncRoute == Agilent.Physics.SyncConfig.EtherSync);
            if (!m_Chassis.SetupMimoConfiguration(m_Inputs.SyncRouteConnectedModules, useEther, zeroIndexModuleNumber, false))
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.Error, null, "Error in SetupMimoConfiguration()");
        }
        #endregion        
        #region Setup
        /// <summary>
        /// Returns a nonzero acquisition ID on success or 0 on any failure or exception, after
        /// running Cleanup. In every case the finally block stores the error information and
        /// request ID in the shared outputs for GetReturnData.
        /// </summary>
        public override int Setup(IPhysicsParameters parameters)
        {
            int acquisitionID = 0;
            try
            {
                m_Inputs = GetInputParameters(parameters);
                CheckInputs(m_Inputs);
                // Chooses the receiver from the request's data source location. Every later step
                // uses m_Receiver, so the choice holds until the next Setup.
                m_Receiver = m_Inputs.DataSourceLocationType == Agilent.Physics.DataSource.LocationType.Local ? m_realReceiver : m_virtualReceiver;

                // Setup Hardware
                if (!ConfigureHardware(out acquisitionID))
                {
                    Cleanup();
                    acquisitionID = 0;
                }
            }
            catch (Exception ex)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Error, null, ex);
                Cleanup();
                acquisitionID = 0;
            }
            finally
            {
                FixedTunedOutputs.setInformation(RetrieveErrorInfo());
                FixedTunedOutputs.SetRequestID(m_Inputs.RequestID);
                m_returnData = FixedTunedOutputs;
            }

            return acquisitionID;
        }

        /// <summary>
        /// The order matters. Resources are checked first, then handlers are registered and the
        /// inputs normalised before the sync preview reads them. The data buffers are sized from
        /// the point count the sync resolves. Result buffers are bound after SetupDataBuffers may
        /// have replaced the ADC signal. Only then does the receiver hand out the acquisition ID.
        /// </summary>
        protected virtual bool ConfigureHardware(out int acquisitionID)
        {
            acquisitionID = 0;

            if (!CheckResourceAvailability())
                return false;

            AddEventHandlers();

            AdjustInputParameters();

            // SyncWithHWRequired is kept true after a failed sync so the next Setup tries again.
            // After success it is cleared, and later setups reuse the m_Actual values saved here
            // until something sets the flag again.
            if (SyncWithHWRequired)
            {
                if (!SyncWithInputs())
                {
                    SyncWithHWRequired = true;
                    return false;
                }

                SyncWithHWRequired = false;
            }
            if(!SetupDataBuffers())
                return false;

            SetupResultBuffers();

            m_Receiver.SetupIQAcquisition(ref acquisitionID, m_currentAbortHandler);

            return true;
        }

        /// <summary>
        /// Applies only to the listed IF types. Both the wideband IF digitizer and the segmented
        /// memory must be free or already locked by this request's handle, otherwise it throws. The
        /// method returns true or throws, never false. Setup's catch turns the exception into
        /// acquisition ID 0.
        /// </summary>
        protected bool CheckResourceAvailability()
        {
            bool resourceAvailable = true;
            switch (m_Inputs.IFType)
            {
                case IFTypes.IF0_5p25:
                case IFTypes.IF1_64p8:
                case IFTypes.IF1_40p8:
                case IFTypes.IF2_85p7:
                case IFTypes.IF2_42p9:
                case IFTypes.IF3_140:
                    {
                        bool deepCapResourceLocked = m_ResourceManager.IsResourceLockedByThisHandle(ResourcesToAcquireEnum.DigitizerWidebandIF, m_Inputs.ResourceHandle);
                        bool deepCapResourceAvailable = deepCapResourceLocked || m_ResourceManager.IsResourceAvailable(ResourcesToAcquireEnum.DigitizerWidebandIF, m_Inputs.ResourceHandle);
                        bool segmentedMemoryResourceLocked = m_ResourceManager.IsResourceLockedByThisHandle(ResourcesToAcquireEnum.DigitizerSegmentedMemory, m_Inputs.ResourceHandle);
                        bool segmentedMemoryResourceAvailable = segmentedMemoryResourceLocked || m_ResourceManager.IsResourceAvailable(ResourcesToAcquireEnum.DigitizerSegmentedMemory, m_Inputs.ResourceHandle);
                        resourceAvailable = deepCapResourceAvailable && segmentedMemoryResourceAvailable;

                        if (!resourceAvailable)
                        {
                            string errMsg = "Deep capture resource cannot be acquired, currently in use";
                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.ResourceError, null, errMsg);
                            throw new Exception(errMsg);
                        }
                        
                        // A deep capture needs at least one of the two resources locked by this
                        // handle; being merely available is not enough.
                        if (DeepCaptureEnabled && (!deepCapResourceLocked && !segmentedMemoryResourceLocked))
                        {
                            string errMsg = "Deep capture resource must be locked before making a DeepCapture measurement";
                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.ResourceError, null, errMsg);
                            throw new Exception(errMsg);
                        }
                    }
                    break;
                default:
                    break;
            }

            return resourceAvailable;
        }

        /// <summary>
        /// Rewrites the cloned inputs into combinations the receiver accepts. List sweep runs first
        /// because the gate method it forces to ADCModOnly also triggers the LO mode changes
        /// further down.
        /// </summary>
        protected void AdjustInputParameters()
        {
            if (ListSweepEnabled)
            {
                if (m_Inputs.GateMethod != GateMethod.ADCModOnly)
                {
                    m_Inputs.GateMethod = GateMethod.ADCModOnly;
                }

                m_Inputs.GateType = GateType.EdgeTriggered;

                // The first config element determines ElecAtten and
                // GateHoldOff. GateHoldOffMode will be
                // fixed for all elements as Fixed.

                HWAccListIQInfo element = m_Inputs.HWAccListIQConfig[0];
                
                if (m_Inputs.ElecAttenuation != element.EAtten)
                {
                    m_Inputs.ElecAttenuation = element.EAtten;
                }
                if (m_Inputs.GateHoldOffMode != GateHoldOffMode.Fixed)
                {
                    m_Inputs.GateHoldOffMode = GateHoldOffMode.Fixed;
                }
                m_Inputs.GateHoldOff = 0;

                // With no explicit point count, the acquisition time becomes the sum of the
                // element times. For example, elements of 1 ms and 2 ms give 3 ms.
                if (m_Inputs.AcquisitionPoints == 0)
                {
                    m_Inputs.AcquisitionTime = 0;
                    for (int i = 0; i < m_Inputs.HWAccListIQConfig.Length; i++)
                    {
                        element = m_Inputs.HWAccListIQConfig[i];
                        m_Inputs.AcquisitionTime += element.Time;
                    }
                }
            }

            // IFMidWide is treated as IF1_40p8, and extended IF flatness is kept only for
            // IF2_42p9.
            if (m_Inputs.IFType == IFTypes.IFMidWide)
                m_Inputs.IFType = IFTypes.IF1_40p8;

            if (m_Inputs.ExtendIfFlatness && m_Inputs.IFType != IFTypes.IF2_42p9)
                m_Inputs.ExtendIfFlatness = false;

            // ADC direct output is selected by the separate ADCDirect flag, so an ADCDirect data
            // format is turned into Complex64 for the buffers.
            if (m_Inputs.DataFormat == DataFormat.ADCDirect)
                m_Inputs.DataFormat = DataFormat.Complex64;

            // Only None and Sampled accumulation pass through; any other mode becomes None.
            if ((m_Inputs.AccumulationMode != AccumulationModeEnum.None) &&
                (m_Inputs.AccumulationMode != AccumulationModeEnum.Sampled))
                m_Inputs.AccumulationMode = AccumulationModeEnum.None;

            // Under ADCModOnly gating, SnapToGrid becomes CoherentWithGrid and FixedWithPhaseAdj
            // becomes Fixed. Other LO modes are left unchanged.
            if (m_Inputs.GateMethod == GateMethod.ADCModOnly)
            {
                if (m_Inputs.LOMode == LOMode.SnapToGrid)
                    m_Inputs.LOMode = LOMode.CoherentWithGrid;
                else if (m_Inputs.LOMode == LOMode.FixedWithPhaseAdj)
                    m_Inputs.LOMode = LOMode.Fixed;
            }

            // Forcing frame trigger sync needs a frame trigger source. The trigger becomes
            // SweepFrame unless it is already SweepFrame or SyncTriggerControlSweep.
            if (m_Inputs.TriggerSource != TriggerSource.None && m_Inputs.ForceFrameTrigSync)
            {
                if (m_Inputs.FrameTriggerSync == PeriodTrigSyncSource.None)
                    throw new Exception("FrameTriggerSync should not be None with ForceFrameTrigSync == true.");

                if (m_Inputs.TriggerSource != TriggerSource.SweepFrame && m_Inputs.TriggerSource != TriggerSource.SyncTriggerControlSweep)
                    m_Inputs.TriggerSource = TriggerSource.SweepFrame;
            }
        }

        /// <summary>
        /// Previews the request to resolve bandwidth, sample period and point count. It then
        /// updates the chassis and reference as needed and sends the full setup to the receiver.
        /// Only the receiver's return code decides success; the trigger delegates are set either
        /// way.
        /// </summary>
        protected bool SyncWithInputs()
        {
            // Save for future setups

            m_ActualAcquisitionTime = m_Inputs.AcquisitionTime;
            m_ActualPrefilterBandwidth = m_Inputs.PreFilterBW;

            SacqResolvedSettings results = new SacqResolvedSettings();
            m_Receiver.PreviewIQ(m_Inputs, ref results);
            m_ActualIfBandwidth = results.IfBandwidth;
            m_ActualSamplePeriod = results.SamplePeriod;
            m_ActualNumberOfPoints = results.NumberOfPoints;            

            //SetupPXIeChassisForMIMO 
            if (m_Inputs.SyncRoute != SyncConfig.None)
            {
                if (SyncChassisSettingChanged())
                    SetupPXIeChassisForMIMO(m_Inputs);
            }

            // The frequency reference is set only for local hardware. A failure is reported just
            // once while m_oneRefError stays set, and it does not fail the setup.
            if (m_Reference != null && m_Inputs.DataSourceLocationType == Agilent.Physics.DataSource.LocationType.Local)
            {
                try
                {
                    m_Reference.Setup(m_Inputs.FrequencyReferenceSource, m_Inputs.ExternalReferenceFrequency);
                }
                catch (Exception ex)
                {
                    if (!m_oneRefError)
                    {
                        string oneRefErrorMsg = ex.ToString() + " : " + (ex.InnerException != null ? ex.InnerException.ToString() : string.Empty);
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.Error, null, oneRefErrorMsg);
                        m_oneRefError = true;
                    }
                }
            }

            // The preview results are passed on so the receiver is set up with the same resolved
            // values that were stored in the m_Actual fields.
            SacqReturnCODE returnCode = m_Receiver.SetupIQPairs(m_Inputs, results, m_currentAbortHandler);
            SetupTriggerEventDelegates(SubscribeToTriggerEvents);
            return (returnCode == SacqReturnCODE.ERR_SUCCESS);
        }

        /// <summary>
        /// Compares the request with the cached route, modules and group and, on any difference,
        /// updates the cache and returns true. A null module list in the request leaves the cached
        /// array unchanged.
        /// </summary>
        private bool SyncChassisSettingChanged()
        {
            bool syncChassisSettingChanged = false;
            if (m_CurrentSyncRoute != m_Inputs.SyncRoute ||
                                IsDifferentSyncRouteConnectedModules() ||
                                m_CurrentSyncRouteGroup != m_Inputs.SyncRouteGroup)
            {
                syncChassisSettingChanged = true;
                m_CurrentSyncRoute = m_Inputs.SyncRoute;
                m_CurrentSyncRouteGroup = m_Inputs.SyncRouteGroup;
                if (m_Inputs.SyncRouteConnectedModules != null)
                {
                    m_CurrentSyncRouteConnectedModules = new int[m_Inputs.SyncRouteConnectedModules.Length];
                    Array.Copy(m_Inputs.SyncRouteConnectedModules, m_CurrentSyncRouteConnectedModules, m_Inputs.SyncRouteConnectedModules.Length);
                }
            }
            return syncChassisSettingChanged;
        }

        /// <summary>
        /// Any null list or length mismatch counts as different. So a request with no connected
        /// modules reports a change on every call, and the chassis is set up each time.
        /// </summary>
        private bool IsDifferentSyncRouteConnectedModules()
        {
            if (m_CurrentSyncRouteConnectedModules == null || m_Inputs.SyncRouteConnectedModules == null || m_CurrentSyncRouteConnectedModules.Length != m_Inputs.SyncRouteConnectedModules.Length) return true;
            for (int i = 0; i < m_Inputs.SyncRouteConnectedModules.Length; i++)
            {
                if (m_CurrentSyncRouteConnectedModules[i] != m_Inputs.SyncRouteConnectedModules[i]) return true;
            }
            return false;
        }
        #endregion Setup
        #region Arm
        /// <summary>
        /// Does nothing for set-up-only requests. An abort is recorded as OperationAborted and
        /// other return codes as errors; nothing is thrown to the caller.
        /// </summary>
        public override void Arm(int acquisitionID)
        {
            if (!HardwareSetupOnly)
            {
                try
                {
                    SacqReturnCODE returnCode = m_Receiver.ArmIQAcquisition(acquisitionID, m_currentAbortHandler);
                    if (returnCode != SacqReturnCODE.ERR_SUCCESS)
                    {
                        if (returnCode == SacqReturnCODE.ERR_ACQSTEPABORTED)
                            base.insertError(ReportEnumType.OperationAborted, this.ToString() + ".ArmAcquisition() - Acquisition was aborted");
                        else
                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.Error, null, returnCode.ToString() + " error in Receiver.ArmIQAcquisition()");
                    }
                }
                catch (Exception ex)
                {
                    ErrorUtil.InsertAndTraceException(this, ReportEnumType.Error, null, ex);                
                }
            }
        }
        #endregion Arm
        #region Complete Acquisition
        /// <summary>
        /// Routes to the set-up-only or full completion and fills the outputs from the ADC or IQ
        /// result. The finally block always runs Cleanup, which removes this request's handlers and
        /// releases shared resources, and then stores the error information.
        /// </summary>
        public override bool CompleteAcquisition(IPhysicsParameters parameters, int acquisitionID)
        {
            bool bReturn = true;
            try
            {
                if (HardwareSetupOnly)
                {
                    CompleteAcquisitionForHardwareSetupOnly(acquisitionID);
                    SacqBaseResult result = AdcDirectEnabled ? 
                        (SacqBaseResult)m_SacqADCResult : (SacqBaseResult)m_SacqIQResult;
                    SetOutputsForHardwareSetupOnly(result);
                }
                else
                {
                    // Execute the request
                    bReturn = CompleteAcquisition(acquisitionID);

                    SacqBaseResult result = AdcDirectEnabled ?
                        (SacqBaseResult)m_SacqADCResult : (SacqBaseResult)m_SacqIQResult;
                    SetOutputs(result);     
                }
            }
            catch (Exception ex)
            {
                // On an exception the outputs report zero points and no data, but settings already
                // written by SetOutputs stay in place.
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Error, null, ex);
                bReturn = false;
                FixedTunedOutputs.setAcquisitionPoints(0);
                FixedTunedOutputs.setData(null);
                FixedTunedOutputs.setDataFloat(null);
            }
            finally
            {
                Cleanup();

		        //Set Done flags, error and return data
		        FixedTunedOutputs.setInformation(RetrieveErrorInfo());
                m_returnData = FixedTunedOutputs;
            }

            return bReturn;
        }

        /// <summary>
        /// Returns false on abort, on a trigger error, on low disk space, on a missing capture or
        /// on a failed retrieve. A trigger timeout is only a warning: the receiver auto-triggers
        /// and the data is still retrieved.
        /// </summary>
        protected virtual bool CompleteAcquisition(int acquisitionID)
        {
            // defaults
            Capture capture = null;
            object captureSettings = null;
            object captureSegment = null;
            CapturePlaybackSettings settings = null;
            CapturePlaybackResults result = null;

            // Set the ReceiverGainCompensation result
            m_SacqIQResult.ReceiverGainCompensation = m_Receiver.ScaleFactor;

            // Check VerifyTrigger
            SacqReturnCODE status = m_Receiver.VerifyTrigger(acquisitionID, m_currentAbortHandler);
            if (status != SacqReturnCODE.ERR_SUCCESS)
            {
                if (status ==  SacqReturnCODE.ERR_TRIGGER_TIMEOUT)
                {
                    base.insertWarning((int)PhysicsWarningCode.Timeout, "Timeout", "Trigger Timeout", "Acquisition was auto-triggered");
                }
                else if (status == SacqReturnCODE.ERR_ACQSTEPABORTED)
                {
                    base.insertError(ReportEnumType.OperationAborted, "Acquisition was aborted");
                    return false;
                }
                else
                {
                    ErrorUtil.InsertAndTraceError(this, ReportEnumType.Error, null, "VerifyTrigger error " + status.ToString());
                    return false;
                }
            }

            // Deep capture only
            if (DeepCaptureEnabled)
            {
                // A failed wait is treated as an abort. The capture is then not stored, and the
                // status check at the end returns false.
                status = m_Receiver.WaitForCaptureComplete(m_currentAbortHandler) ? SacqReturnCODE.ERR_SUCCESS : SacqReturnCODE.ERR_ACQSTEPABORTED;

                if (status == SacqReturnCODE.ERR_SUCCESS)
                {                        
                    // Capture and results
                    StoreCapture();
                    m_CaptureManager.AddCaptureSettings(m_Inputs.CaptureID, m_Receiver.CaptureSettings);
                }

                // If a streaming capture occurred, do some memory mgmt
                if (m_Receiver.DeepCapEnable)
                {
                    foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
                    {
                        // Less than 4GB on HD
                        if (drive.Name == @"C:\" && (drive.AvailableFreeSpace/1024/1024/1024) < Convert.ToInt64(4))
                        {
                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.TObservation, null, "HD space only " + drive.AvailableFreeSpace.ToString());
                            return false;
                        }
                    }

                    ///////////////////////////////////////////////////////////
                    //Capture and save deep capture data to file
                    DateTime dt1 = DateTime.Now;
                    // The capture registered by StoreCapture is looked up by ID together with its
                    // settings and segment for the reads below.
                    capture = m_CaptureManager.FindCapture(m_Inputs.CaptureID);
                    if (capture == null)
                    {
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.WarningError, null, "Specified capture was not found");
                        return false;
                    }
                    captureSettings = m_CaptureManager.FindCaptureSettings(m_Inputs.CaptureID);
                    captureSegment = m_CaptureManager.FindCaptureSegment(m_Inputs.CaptureID);
                    if (m_DeepCaptureBufferFloat == null)
                    {                                                        
                        m_DeepCaptureBufferFloat = new float[2 * MAX_READ_LENGTH];
                      
                    }

                    // Points are read in blocks of MAX_READ_LENGTH with a final partial block, and
                    // each point is written as two floats. For example, 5,000,000 points give
                    // numReads 2 and remainder 805,696, so 4,194,304 x 2 floats and then 805,696 x
                    // 2 floats are written.
                    int offset = 0;
                    int readLength = 2 * MAX_READ_LENGTH;
                    int numReads = m_ActualNumberOfPoints / MAX_READ_LENGTH;
                    int remainder = m_ActualNumberOfPoints % MAX_READ_LENGTH;
                    int captureOffset = 0;

                    Agilent.ObtPhysics.PimObject pimObject = m_Receiver as Agilent.ObtPhysics.PimObject;

                    string capturePath = @"c:/temp/DeepCapture";

                    // verify create folder
                    if (!System.IO.Directory.Exists(capturePath))
                    {
                        System.IO.Directory.CreateDirectory(capturePath);
                    }
                    // Get a directory info
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(capturePath);

                    // set a limit to file capture
                    int limit = 0;
                    int fileLimit = 10;
                    string[] fileArray = new string[fileLimit];
                                           
                    foreach (System.IO.FileInfo file in di.GetFiles("*.bin"))
                    {
                        // search for the specific file
                        if(file.FullName.Contains("DeepCap_" + pimObject.SerialNumber + "_"))
                        {
                            fileArray[limit] = file.FullName;
                            limit++;//increase                                
                            if (limit >= fileLimit)
                            {
                                // dynamic mode repeats
                                repeat = true; // found the match
                                break;
                            }
                        }
                    }

                    // normal mode limit = 0
                    int fnumber = 1;
                    if (!repeat)
                    {
                        fnumber = limit + 1;
                    }
                    else
                    {                            
                        // dynamic mode
                        fnumber = lastNumber + 1; 
                        lastNumber = fnumber;
                        if (lastNumber == 10)
                        {
                            lastNumber = 0;
                        }
                    }

                    // FileMode.Create replaces any file with the same number, which is how the
                    // rotation reuses names.
                    FileStream fs = new FileStream(capturePath + "/DeepCap_" + pimObject.SerialNumber + "_" + fnumber.ToString() + ".bin", FileMode.Create);
                    BinaryWriter bw = new BinaryWriter(fs);
                    for (int i = 0; i < numReads; i++)
                    {
                        // Each read starts at capture offset i x MAX_READ_LENGTH and uses the
                        // first gain compensation entry. The read fills m_DeepCaptureBufferFloat
                        // from its start before all 2 x MAX_READ_LENGTH values are written.
                        settings = new CapturePlaybackSettings(offset, captureOffset + i * MAX_READ_LENGTH, MAX_READ_LENGTH, capture.DataSource,
                            capture.GainCompensation[0], m_DeepCaptureBufferFloat, captureSettings, m_currentAbortHandler,DataType.ShortInt);
                        result = new CapturePlaybackResults();
                        m_Receiver.ReadCaptureData(settings, result, captureSegment);                            
                        for (int j = 0; j < readLength; j++)
                        {
                            bw.Write(m_DeepCaptureBufferFloat[j]);
                        }
                    }

                    // last portion
                    readLength = 2 * remainder;
                    if (remainder != 0)
                    {
                        settings = new CapturePlaybackSettings(offset, captureOffset + numReads * MAX_READ_LENGTH, remainder, capture.DataSource,
                            capture.GainCompensation[0], m_DeepCaptureBufferFloat, captureSettings, m_currentAbortHandler, DataType.ShortInt);
                        result = new CapturePlaybackResults();
                        m_Receiver.ReadCaptureData(settings, result, captureSegment);
                        for (int j = 0; j < readLength; j++)
                        {
                            bw.Write(m_DeepCaptureBufferFloat[j]);
                        }
                    }
                    bw.Close();
                    fs.Close();
                    DateTime dt2 = DateTime.Now;
                    TimeSpan ts = dt2 - dt1;
                    PhysicsTrace.Trace(TraceEventType.Information, string.Format("Capture and Save data into file time= {0}", ts.ToString()));
                    //////////////////////////////////////////////////////////
                }
            }
            else if (AdcDirectEnabled)
            {
                // ADC direct data is read into ADCSignal and then copied into IQSignal.
                // Acquisition time is (points - 1) x period; for example, 1000 points at 10 ns
                // give 9.99 µs.
                status = m_Receiver.RetrieveADCResults(acquisitionID, m_SacqADCResult, false, m_currentAbortHandler);
                if (status == SacqReturnCODE.ERR_SUCCESS)
                {
                    m_ActualSamplePeriod = m_SacqADCResult.ActualSamplePeriod;
                    m_ActualIfBandwidth = m_SacqADCResult.ActualIFBW;
                    m_ActualNumberOfPoints = m_SacqADCResult.AcquiredPoints;
                    m_ActualAcquisitionTime = (m_ActualNumberOfPoints - 1) * m_ActualSamplePeriod;

                    IQSignal.CopyFrom(ADCSignal);
                }
            }
            else
            {
                status = m_Receiver.RetrieveIQResults(acquisitionID, m_SacqIQResult, false, m_currentAbortHandler);
                if (status == SacqReturnCODE.ERR_SUCCESS)
                {
                    m_ActualSamplePeriod = m_SacqIQResult.ActualSamplePeriod;
                    m_ActualIfBandwidth = m_SacqIQResult.ActualIFBW;
                    m_ActualNumberOfPoints = m_SacqIQResult.AcquiredPoints;
                    m_ActualAcquisitionTime = (m_ActualNumberOfPoints - 1) * m_ActualSamplePeriod;

                    // For client-side buffers the data is copied into every registered client
                    // buffer here, because SetOutputBuffers passes no arrays back for that format.
                    if (m_Inputs.DataFormat == DataFormat.ClientSideBuffers)
                        FillInClientSideBuffers(IQSignal);
                }
            }

            if (status != SacqReturnCODE.ERR_SUCCESS)
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.Error, null, status.ToString() + " error in Retrieve Results");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Retrieves only the resolved settings; no data is moved. The acquisition time uses the
        /// point count from the earlier preview, because m_ActualNumberOfPoints is not updated from
        /// the result here.
        /// </summary>
        protected virtual void CompleteAcquisitionForHardwareSetupOnly(int acquisitionID)
        {
            if (AdcDirectEnabled)
            {
                SacqReturnCODE returnCode = m_Receiver.RetrieveADCResults(acquisitionID, m_SacqADCResult, true, m_currentAbortHandler);
                if (returnCode != SacqReturnCODE.ERR_SUCCESS)
                {
                    ErrorUtil.InsertAndTraceError(this, ReportEnumType.Error, null, returnCode.ToString() + " error");
                    return;
                }

                m_ActualSamplePeriod = m_SacqADCResult.ActualSamplePeriod;
                m_ActualIfBandwidth = m_SacqADCResult.ActualIFBW;
                m_ActualAcquisitionTime = (m_ActualNumberOfPoints - 1) * m_ActualSamplePeriod;
            }
            else
            {
                SacqReturnCODE returnCode = m_Receiver.RetrieveIQResults(acquisitionID, m_SacqIQResult, true, m_currentAbortHandler);
                if (returnCode != SacqReturnCODE.ERR_SUCCESS)
                {
                    ErrorUtil.InsertAndTraceError(this, ReportEnumType.Error, null, returnCode.ToString() + " error");
                    return;
                }

                m_ActualSamplePeriod = m_SacqIQResult.ActualSamplePeriod;
                m_ActualIfBandwidth = m_SacqIQResult.ActualIFBW;
                m_ActualAcquisitionTime = (m_ActualNumberOfPoints - 1) * m_ActualSamplePeriod;
            }
        }

        /// <summary>
        /// Copies the resolved values and the result flags into the shared outputs, then attaches
        /// the data array that matches the format. The trigger interpolator time is the sum of the
        /// delay remainder and the interpolation time.
        /// </summary>
        protected virtual void SetOutputs(SacqBaseResult result)
        {
            FixedTunedOutputs.setAcquisitionPoints(m_ActualNumberOfPoints); 
            FixedTunedOutputs.setActualAcqTime(m_ActualAcquisitionTime);
            FixedTunedOutputs.setActualIFBW(m_ActualIfBandwidth);
            FixedTunedOutputs.setActualPreFilterBW(m_ActualPrefilterBandwidth);
            FixedTunedOutputs.setSampleInterval(m_ActualSamplePeriod);
            FixedTunedOutputs.setRealNumbers(AdcDirectEnabled);
            FixedTunedOutputs.setInvertedSpectrum(result.SpectralInversion);
            FixedTunedOutputs.setADCOverRange(result.ADCOverRange);
            FixedTunedOutputs.setTriggerInterpolatorTime(result.TriggerDelayRemainderInSecs +
                result.TriggerInterpTimeInSecs);
            FixedTunedOutputs.SetSyncTriggerTime(result.SyncTriggerDelayInSecs);
            FixedTunedOutputs.setAuxTriggerDelay(result.AuxTriggerDelayInSecs);
            FixedTunedOutputs.setActualIFType(result.ActualIFType);
            FixedTunedOutputs.setDataFormat(m_Inputs.DataFormat);
            FixedTunedOutputs.SetInputClippingLevel(EstimateInputClippingLevel());
            FixedTunedOutputs.SetExternalSwitchBoxUsed(m_Inputs.UseExternalSwitchBox);
            FixedTunedOutputs.SetIFFlatnessExtended(result.IFFlatnessExtended);
            FixedTunedOutputs.SetExternalAmpCorApplied(ExternalAmplitudeCorrectionsEnabled);

            SetOutputBuffers();
        }

        /// <summary>
        /// Same fields as SetOutputs apart from the sync trigger time, with both data arrays
        /// cleared, since no samples were acquired.
        /// </summary>
        protected virtual void SetOutputsForHardwareSetupOnly(SacqBaseResult result)
        {
            FixedTunedOutputs.setAcquisitionPoints(m_ActualNumberOfPoints);
            FixedTunedOutputs.setActualAcqTime(m_ActualAcquisitionTime);
            FixedTunedOutputs.setActualIFBW(m_ActualIfBandwidth);
            FixedTunedOutputs.setActualPreFilterBW(m_ActualPrefilterBandwidth);
            FixedTunedOutputs.setSampleInterval(m_ActualSamplePeriod);
            FixedTunedOutputs.setRealNumbers(AdcDirectEnabled);
            FixedTunedOutputs.setInvertedSpectrum(result.SpectralInversion);
            FixedTunedOutputs.setADCOverRange(result.ADCOverRange);
            FixedTunedOutputs.setTriggerInterpolatorTime(result.TriggerDelayRemainderInSecs +
                result.TriggerInterpTimeInSecs);
            FixedTunedOutputs.setAuxTriggerDelay(result.AuxTriggerDelayInSecs);
            FixedTunedOutputs.setActualIFType(result.ActualIFType);
            FixedTunedOutputs.setDataFormat(m_Inputs.DataFormat);
            FixedTunedOutputs.SetInputClippingLevel(EstimateInputClippingLevel());
            FixedTunedOutputs.SetExternalSwitchBoxUsed(m_Inputs.UseExternalSwitchBox);
            FixedTunedOutputs.SetIFFlatnessExtended(result.IFFlatnessExtended);
            FixedTunedOutputs.SetExternalAmpCorApplied(ExternalAmplitudeCorrectionsEnabled);
            FixedTunedOutputs.setData(null);
            FixedTunedOutputs.setDataFloat(null);
        }

        /// <summary>
        /// Deep capture data stays in the capture manager, so no arrays are returned. For any
        /// format not listed, whatever data the outputs already hold is left unchanged.
        /// </summary>
        protected virtual void SetOutputBuffers()
        {
            // If Capture configuration
            if (DeepCaptureEnabled)
            {
                FixedTunedOutputs.setData(null);
                FixedTunedOutputs.setDataFloat(null);
                return;
            }

            switch (m_Inputs.DataFormat)
            {
                case DataFormat.Complex64:
                    FixedTunedOutputs.setData(FixedTunedOutputBufferDouble);
                    FixedTunedOutputs.setDataFloat(null);
                    break;
                case DataFormat.Complex32:
                    FixedTunedOutputs.setDataFloat(FixedTunedOutputBufferFloat);
                    FixedTunedOutputs.setData(null);
                    break;
                case DataFormat.ClientSideBuffers:
                    FixedTunedOutputs.setData(null);
                    FixedTunedOutputs.setDataFloat(null);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns -998 unless the receiver gain compensation is positive. Otherwise it returns 20
        /// x log10(gain) + 10; for example, a gain of 10 gives 30 and a gain of 1 gives 10.
        /// </summary>
        protected double EstimateInputClippingLevel()
        {
            SacqIQResult sacqIQResult = m_SacqIQResult;
            double value = -998.0; // -998 = n/a
            double rcg = 1.0;
            if (sacqIQResult != null)
            {
                rcg = sacqIQResult.ReceiverGainCompensation;
                if (rcg > 0)
                {
                    value = (20.0 * Math.Log10(rcg)) + 10.0;
                }
            }
            return value;
        }
        #endregion Complete Acquisition

        #region Abort
        /// <summary>
        /// The receiver abort and the abort event run in finally, so they happen even if the
        /// server's abort throws. Both are skipped for null parameters.
        /// </summary>
        public override void Abort(IPhysicsParameters parameters)
        {
            try
            {
                m_server.AbortParameter(parameters);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("IQPairsAlgorithm.Abort()", ex);
            }
            finally
            {
                if (parameters != null)
                {
                    m_Receiver.AbortIQPairRequest();
                    base.FireAbort(parameters);
                }
            }
        }
        #endregion Abort

        #region Cross Algorithm Helper methods
        /// <summary>
        /// Registers a single-segment capture under the request's capture ID. Its start index holds
        /// the acquired point count, its capture start index is 0, and its gain compensation is 0
        /// in ADC direct mode.
        /// </summary>
        protected void StoreCapture()
        {
            CapturePlaybackDataSourceEnum sourcetype = CapturePlaybackDataSourceEnum.IQFromReceiver;

            int captureLength = 1;
            int[] startIndex = new int[captureLength];
            int[] captureStartIndex = new int[captureLength];
            double[] gainComp = new double[captureLength];
            bool[] realSignal = new bool[captureLength];

            for (int i = 0; i < captureLength; i++)
            {
                startIndex[i] = m_ActualNumberOfPoints;
                gainComp[i] = AdcDirectEnabled ? 0 : m_SacqIQResult.ReceiverGainCompensation;
                realSignal[i] = true;
            }
            m_CaptureManager.AddCapture(new Capture(startIndex, captureStartIndex, gainComp, realSignal, sourcetype,
                m_Inputs.CaptureID, m_Inputs.CaptureName, m_Inputs.ResourceHandle));
        }

        /// <summary>
        /// Returns false when no usable client buffer remains or any client buffer fails
        /// verification. ConfigureHardware then fails and Setup returns 0. Deep capture returns
        /// true at once, without buffers.
        /// </summary>
        protected virtual bool SetupDataBuffers()
        {
            bool bSuccess = true;
            StringBuilder errorMessagesBuilder = new StringBuilder();
            if (m_Inputs.DeepCapture)
            {
                // There are no clientSideBuffers or
                // DataMarshalling objects to set up since
                // the results will be retrieved through
                // CapturePlayback.
                return bSuccess;
            }

            switch (m_Inputs.DataFormat)
            {
                case DataFormat.Complex64:
                    if (FixedTunedOutputBufferDouble == null || FixedTunedOutputBufferDouble.Length < (m_ActualNumberOfPoints * 2))
                        FixedTunedOutputBufferDouble = new double[m_ActualNumberOfPoints * 2];
                    IQSignal.AssignDataBuffer(FixedTunedOutputBufferDouble, m_ActualNumberOfPoints);               
                    break;

                case DataFormat.Complex32:
                    if (FixedTunedOutputBufferFloat == null || FixedTunedOutputBufferFloat.Length < (m_ActualNumberOfPoints * 2))
                        FixedTunedOutputBufferFloat = new float[m_ActualNumberOfPoints * 2];
                    IQSignal.AssignDataBuffer(FixedTunedOutputBufferFloat, m_ActualNumberOfPoints);                    
                    break;

                case DataFormat.ClientSideBuffers:
                    // check if there is at least one client side buffer that is successfully set.
                    bool clientSideBufferExists = false;
                    // Walks the buffers from last to first so that RemoveBuffer(i) does not shift
                    // the indices still to be visited.
                    for (int i = m_Inputs.DataMarshallingObject.ClientBuffers.Count - 1; i >= 0; i--)
                    {
                        ClientSideBuffer clientSideBuffer = m_Inputs.DataMarshallingObject.GetBuffer(i);

                        if (!VerifyClientSideBuffer(clientSideBuffer, (m_ActualNumberOfPoints * 2), i, ref errorMessagesBuilder))
                        {
                            // Set the flag
                            bSuccess = false;
                            errorMessagesBuilder.AppendLine(string.Format("Removing ClientSideBuffer {0} from the DataMarshallingObject", i.ToString())); 
                            // Remove client side buffer                            
                            m_Inputs.DataMarshallingObject.RemoveBuffer(i);
                        }
                        else
                        {
                            AssignClientSideBuffer(IQSignal, clientSideBuffer.ClientBuffer, m_ActualNumberOfPoints * 2);
                            clientSideBufferExists = true;
                        }
                    }
                    if (!clientSideBufferExists) bSuccess = false;
                    break;
                default:
                    break;
            }
            // ADC direct gets a new ADCSignal sized to the point count. SetupResultBuffers must
            // run afterwards to hand this new object to m_SacqADCResult.
            if (AdcDirectEnabled)
                ADCSignal = new ADCSignal(m_ActualNumberOfPoints, m_SegmentedMemoryPoolInt);            

            if (!bSuccess)
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.WarningError, null, errorMessagesBuilder.ToString());

            return bSuccess;
        }

        /// <summary>
        /// Copies 2 x points values from the signal's buffer, starting at its offset, into position
        /// 0 of each client buffer. An empty or missing signal copies nothing.
        /// </summary>
        protected void FillInClientSideBuffers(IQSignal source)
        {
            if (source == null || source.Data == null || source.Data.Length == 0)
            {
                return;
            }

            for (int i = 0; i < m_Inputs.DataMarshallingObject.ClientBuffers.Count; i++)
            {
                ClientSideBuffer clientSideBuffer = m_Inputs.DataMarshallingObject.GetBuffer(i);
                int offset = source.Data.Offset;
                if (source.Data.DataType == DataType.Double)
                {
                    UpdateClientSideBuffer((double[])source.Data.Buffer, offset, clientSideBuffer.ClientBuffer, 0, m_ActualNumberOfPoints * 2);
                }
                else
                {
                    UpdateClientSideBuffer((float[])source.Data.Buffer, offset, clientSideBuffer.ClientBuffer, 0, m_ActualNumberOfPoints * 2);
                }
            }
        }

        /// <summary>
        /// The returned array is always ChunkSize long and the same instance every call; only its
        /// first pointsToCopy entries are refreshed. With no Complex64 buffer, the array comes back
        /// unchanged.
        /// </summary>
        public override double[] GetNextChunk(int index, int pointsToCopy)
        {
            if (m_ChunkBuffer == null)
                m_ChunkBuffer = new double[ChunkSize];

            if (FixedTunedOutputBufferDouble != null)
                Array.Copy(FixedTunedOutputBufferDouble, index, m_ChunkBuffer, 0, pointsToCopy);

            return m_ChunkBuffer;
        }

        public float[] GetNextChunkFloat(int index, int pointsToCopy)
        {
            if (m_ChunkBufferFloat == null)
                m_ChunkBufferFloat = new float[ChunkSizeFloat];

            if (FixedTunedOutputBufferFloat != null)
                Array.Copy(FixedTunedOutputBufferFloat, index, m_ChunkBufferFloat, 0, pointsToCopy);

            return m_ChunkBufferFloat;
        }        

        /// <summary>
        /// Binds the current signal objects to the result objects that RetrieveIQResults and
        /// RetrieveADCResults fill.
        /// </summary>
        protected void SetupResultBuffers()
        {
            m_SacqIQResult.Signal = m_IQSignal;
            m_SacqADCResult.Signal = m_ADCSignal;
        }

        #endregion Cross Algorithm Helper methods

        #region implementation specific helper methods

        /// <summary>
        /// Forwards the receiver's waiting-for-trigger state to the status reporter when there is
        /// one.
        /// </summary>
        protected void OnWaitingForTrigger(object sender, object args)
        {
            if (m_StatusReporter != null)
            {
                WaitForTriggerEventArgs rArgs = args as WaitForTriggerEventArgs;
                m_StatusReporter.SetWaitingForTrigger(rArgs.WaitForTriggerState);
            }
        }
        #endregion

        public override void FireComplete()
        {
            FireComplete(this, m_IQOutputs);
        }

        /// <summary>
        /// Registers this algorithm's own wait-for-trigger handler under the request Guid, so it
        /// passes the Guid filter in FireWaitForTrigger.
        /// </summary>
        protected void AddEventHandlers()
        {
            AddWaitForTriggerEventHandler(m_waitForTriggerHandler, m_Inputs.Guid);
        }

        /// <summary>
        /// The handler is removed only if the table exists; Cleanup calls this after every Setup
        /// failure and every completion.
        /// </summary>
        protected void RemoveEventHandlers()
        {
            if (m_WaitForTriggerEventsHashtable != null)
                RemoveWaitForTriggerEventHandler(m_waitForTriggerHandler, m_Inputs.Guid);
        }

        /// <summary>
        /// With true, the receiver calls this object's Fire methods, which fan out to registered
        /// clients. With false, the receiver has no callbacks and clients get no trigger events.
        /// </summary>
        protected void SetupTriggerEventDelegates(bool connectDelegates)
        {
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
        /// Wraps a clone of the request, so AdjustInputParameters changes the wrapper rather than
        /// the parameters object the caller passed in.
        /// </summary>
        protected FixedTunedAcquisitionParameters GetInputParameters(IPhysicsParameters parameters)
        {
            return new FixedTunedAcquisitionParameters(parameters.Clone() as IQPairsParameters);
        }

        /// <summary>
        /// Unwraps whatever Setup or CompleteAcquisition last stored in m_returnData.
        /// </summary>
        protected override object GetReturnData()
        {
            return (m_returnData as FixedTunedAcquisitionEventArgs).ContainedObject();
        }

        /// <summary>
        /// Also runs after failed setups, so shared PIM resources are released whether or not an
        /// acquisition took place.
        /// </summary>
        protected virtual void Cleanup()
        {
            RemoveEventHandlers();

            // handle explicit release of resources
            IPimSharingResources subset = m_Receiver as IPimSharingResources;
            if (subset != null) subset.ReleaseResources();
        }

        /// <summary>
        /// Throws when the shared WDIF Trigger1 port is in use by the source and this request does
        /// not route Trigger1 to the source.
        /// </summary>
        private void CheckResourceIsAvailable(FixedTunedAcquisitionParameters inputs)
        {
            IPimSharingResources subset = m_Receiver as IPimSharingResources;
            if (subset != null)
            {
                var trigger1User = subset.GetWdifTrigger1User();
                if (inputs.Trigger1Output != TriggerOutType.Source && trigger1User == "Source")
                {
                    throw new Exception("Sharing WDIF-Trigger1 port is used by source, not available for receiver");
                }
            }
        }

        #region Event Publish

        /// <summary>
        /// Duplicate delegates are ignored, and the Guid from the first registration is kept. More
        /// than 200 handlers only produces a critical trace; the handler is still added.
        /// </summary>
        public void AddWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_WaitingToArmTriggerEventsHashtable == null)
            {
                m_WaitingToArmTriggerEventsHashtable = new Hashtable();
            }

            if (!m_WaitingToArmTriggerEventsHashtable.ContainsKey(handler))
            {
                m_WaitingToArmTriggerEventsHashtable.Add(handler, guid);

                if (m_WaitingToArmTriggerEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.m_WaitingToArmTriggerEventsHashtable() - Number of event handlers > 200, memory problems possible");
                }

            }
            Monitor.Exit(this);
        }

        public void RemoveWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_WaitingToArmTriggerEventsHashtable != null)
            {
                m_WaitingToArmTriggerEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// The null check runs before taking the lock. The keys are copied to a list so that
        /// removing a stale handler in the loop does not break the enumeration.
        /// </summary>
        public void FireWaitingToArmTrigger(object sender, EventArgs args)
        {
            if (m_WaitingToArmTriggerEventsHashtable == null)
                return;

            Monitor.Enter(this);

            System.Collections.IEnumerator enumerator = m_WaitingToArmTriggerEventsHashtable.Keys.GetEnumerator();
            ArrayList list = new ArrayList();
            while (enumerator.MoveNext())
                list.Add(enumerator.Current);

            enumerator = list.GetEnumerator();

            while (enumerator.MoveNext())
            {
                WaitingToArmTriggerEventHandler waitingToArmTriggerEventHandler = null;
                try
                {
                    waitingToArmTriggerEventHandler = (WaitingToArmTriggerEventHandler)enumerator.Current;
                    Guid guid = (Guid)m_WaitingToArmTriggerEventsHashtable[waitingToArmTriggerEventHandler];
                    // if filter level is 0 fire all events; otherwise fire event if guids match
                    if (this.EventFilterLevel == EventFilterLevel.Low || guid == m_Inputs.Guid)
                    {
                        // Remote proxies are called asynchronously so that a slow client does not
                        // block the receiver thread. Local handlers run synchronously on the
                        // calling thread.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(waitingToArmTriggerEventHandler.Target))
                        {
                            waitingToArmTriggerEventHandler.BeginInvoke(this, args, new AsyncCallback(WaitingToArmTriggerCallback), null);
                        }
                        else
                        {
                            waitingToArmTriggerEventHandler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("IQPairsAlgorithm.FireWaitingToArmTrigger()", ex);

                    // fail safe deregister stale listeners
                    if (waitingToArmTriggerEventHandler == null || ex is SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.FireWaitingToArmTrigger() - Client disconnected, removing from hashtable");
                        m_WaitingToArmTriggerEventsHashtable.Remove(waitingToArmTriggerEventHandler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Completes the asynchronous remote call and removes the handler, under the lock, when the
        /// client has disconnected.
        /// </summary>
        public void WaitingToArmTriggerCallback(IAsyncResult result)
        {
            WaitingToArmTriggerEventHandler waitingToArmTriggerEventHandler = null;
            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                waitingToArmTriggerEventHandler = (WaitingToArmTriggerEventHandler)asyncResult.AsyncDelegate;

                waitingToArmTriggerEventHandler.EndInvoke(asyncResult);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("IQPairsAlgorithm.WaitingToArmTriggerCallback()", ex);

                // fail safe deregister stale listeners
                if (waitingToArmTriggerEventHandler == null || ex is SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.WaitingToArmTriggerCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_WaitingToArmTriggerEventsHashtable.Remove(waitingToArmTriggerEventHandler);
                }
            }
        }

        /// <summary>
        /// Same registration rules as the waiting-to-arm table: one entry per delegate, and a trace
        /// above 200 entries.
        /// </summary>
        public void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_WaitForTriggerEventsHashtable == null)
            {
                m_WaitForTriggerEventsHashtable = new Hashtable();
            }

            if (!m_WaitForTriggerEventsHashtable.ContainsKey(handler))
            {
                m_WaitForTriggerEventsHashtable.Add(handler, guid);

                if (m_WaitForTriggerEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.AddWaitForTriggerEventHandler() - Number of event handlers > 200, memory problems possible");
                }

            }
            Monitor.Exit(this);
        }

        public void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_WaitForTriggerEventsHashtable != null)
            {
                m_WaitForTriggerEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Same fan-out as FireWaitingToArmTrigger, for wait-for-trigger notifications from the
        /// receiver and for this algorithm's own status handler.
        /// </summary>
        public void FireWaitForTrigger(object sender, object args)
        {
            if (m_WaitForTriggerEventsHashtable == null)
                return;

            Monitor.Enter(this);

            System.Collections.IEnumerator enumerator = m_WaitForTriggerEventsHashtable.Keys.GetEnumerator();
            ArrayList list = new ArrayList();
            while (enumerator.MoveNext())
                list.Add(enumerator.Current);

            enumerator = list.GetEnumerator();

            while (enumerator.MoveNext())
            {
                WaitForTriggerEventHandler waitForTriggerEventHandler = null;
                try
                {
                    waitForTriggerEventHandler = (WaitForTriggerEventHandler)enumerator.Current;
                    Guid guid = (Guid)m_WaitForTriggerEventsHashtable[waitForTriggerEventHandler];
                    // if filter level is 0 fire all events; otherwise fire event if guids match
                    if (this.EventFilterLevel == EventFilterLevel.Low || guid == m_Inputs.Guid)
                    {
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(waitForTriggerEventHandler.Target))
                        {
                            waitForTriggerEventHandler.BeginInvoke(this, args, new AsyncCallback(WaitForTriggerCallback), null);
                        }
                        else
                        {
                            waitForTriggerEventHandler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("IQPairsAlgorithm.FireWaitForTrigger()", ex);

                    // fail safe deregister stale listeners
                    if (waitForTriggerEventHandler == null || ex is SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.FireWaitForTrigger() - Client disconnected, removing from hashtable");
                        m_WaitForTriggerEventsHashtable.Remove(waitForTriggerEventHandler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends the asynchronous wait-for-trigger call and drops disconnected clients from the
        /// table.
        /// </summary>
        public void WaitForTriggerCallback(IAsyncResult result)
        {
            WaitForTriggerEventHandler waitForTriggerEventHandler = null;
            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                waitForTriggerEventHandler = (WaitForTriggerEventHandler)asyncResult.AsyncDelegate;

                waitForTriggerEventHandler.EndInvoke(asyncResult);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("IQPairsAlgorithm.WaitForTriggerCallback()", ex);

                // fail safe deregister stale listeners
                if (waitForTriggerEventHandler == null || ex is SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.WaitForTriggerCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_WaitForTriggerEventsHashtable.Remove(waitForTriggerEventHandler);
                }
            }
        }

        /// <summary>
        /// Registers a triggered-event listener keyed by delegate, with the Guid used for
        /// filtering.
        /// </summary>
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

                if (m_TriggeredEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.AddTriggeredEventHandler() - Number of event handlers > 200, memory problems possible");
                }

            }
            Monitor.Exit(this);
        }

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
        /// Raised by the receiver through m_FireTriggerDelegate when the acquisition triggers,
        /// using the same snapshot, filter and stale-listener handling as the other Fire methods.
        /// </summary>
        public void FireTriggered(object sender, EventArgs args)
        {
            if (m_TriggeredEventsHashtable == null)
                return;

            Monitor.Enter(this);

            System.Collections.IEnumerator enumerator = m_TriggeredEventsHashtable.Keys.GetEnumerator();
            ArrayList list = new ArrayList();
            while (enumerator.MoveNext())
                list.Add(enumerator.Current);

            enumerator = list.GetEnumerator();

            while (enumerator.MoveNext())
            {
                EventHandler triggeredEventHandler = null;
                try
                {
                    triggeredEventHandler = (EventHandler)enumerator.Current;
                    Guid guid = (Guid)m_TriggeredEventsHashtable[triggeredEventHandler];
                    // if filter level is 0 fire all events; otherwise fire event if guids match
                    if (this.EventFilterLevel == EventFilterLevel.Low || guid == m_Inputs.Guid)
                    {
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(triggeredEventHandler.Target))
                        {
                            triggeredEventHandler.BeginInvoke(this, args, new AsyncCallback(TriggeredCallback), null);
                        }
                        else
                        {
                            triggeredEventHandler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("IQPairsAlgorithm.FireTriggered()", ex);

                    // fail safe deregister stale listeners
                    if (triggeredEventHandler == null || ex is SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.FireTriggered() - Client disconnected, removing from hashtable");
                        m_TriggeredEventsHashtable.Remove(triggeredEventHandler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends the asynchronous triggered call and removes a disconnected listener under the lock.
        /// </summary>
        public void TriggeredCallback(IAsyncResult result)
        {
            EventHandler triggeredEventHandler = null;
            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                triggeredEventHandler = (EventHandler)asyncResult.AsyncDelegate;

                triggeredEventHandler.EndInvoke(asyncResult);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("IQPairsAlgorithm.TriggeredCallback()", ex);

                // fail safe deregister stale listeners
                if (triggeredEventHandler == null || ex is SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.TriggeredCallback() - Client disconnected, removing from hashtable");
                    lock (this) m_TriggeredEventsHashtable.Remove(triggeredEventHandler);
                }
            }
        }

        #region complete - chunk related handling

        /// <summary>
        /// Also creates the shared AutoResetEvent on the first registration; FireComplete and the
        /// chunk senders wait on it.
        /// </summary>
        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }

            if (m_AutoResetEvent == null)
            {
                m_AutoResetEvent = new AutoResetEvent(false);
            }

            if (!m_CompleteEventsHashtable.ContainsKey(handler))
            {
                m_CompleteEventsHashtable.Add(handler, guid);

                if (m_CompleteEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }

            }
            Monitor.Exit(this);
        }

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
        /// Sends the whole result in one call when the result has errors on real hardware, for deep
        /// capture, for client-side buffers, or for a local handler. Otherwise a remote handler
        /// gets the data split by format through ChunkDoubles or ChunkFloats. Formats other than
        /// Complex64 and Complex32 send nothing on that path.
        /// </summary>
        public void FireComplete(object sender, object args)
        {
            if (m_CompleteEventsHashtable == null)
                return;

            Monitor.Enter(this);

            System.Collections.IEnumerator enumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();
            ArrayList list = new ArrayList();
            while (enumerator.MoveNext())
                list.Add(enumerator.Current);

            enumerator = list.GetEnumerator();

            while (enumerator.MoveNext())
            {
                CompleteEventHandler completeEventHandler = null;
                try
                {
                    completeEventHandler = (CompleteEventHandler)enumerator.Current;
                    Guid guid = (Guid)m_CompleteEventsHashtable[completeEventHandler];
                    
                    // if filter level is 0 fire all events; otherwise fire event if guids match
                    if (this.EventFilterLevel == EventFilterLevel.Low || guid == m_Inputs.Guid)
                    {
                        // handle complete port data transfer (whole or per chunk)
                        if ((CheckForErrors(args as CompleteEventArgs) && !SimulatedHardware) ||
                            DeepCaptureEnabled ||
                            m_Inputs.DataFormat == DataFormat.ClientSideBuffers ||
                            !RemotingServices.IsTransparentProxy(completeEventHandler.Target))
                        {
                            (args as CompleteEventArgs).setChunkIndex(0);
                            (args as CompleteEventArgs).setChunkCount(0);

                            if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(completeEventHandler.Target))
                            {
                                completeEventHandler.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), 0);
                                // Waits up to 60 seconds for CompleteCallback to signal. On
                                // timeout it only traces and moves on to the next handler.
                                if (!(m_AutoResetEvent.WaitOne(60000, false)))
                                {
                                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.FireComplete() - BeginInvoke() timed out");
                                }
                            }
                            else
                            {
                                completeEventHandler.Invoke(this, args);
                            }
                        }
                        else
                        {
                            switch (m_Inputs.DataFormat)
                            {
                                case DataFormat.Complex64:
                                    ChunkDoubles(completeEventHandler, args as CompleteEventArgs);
                                    break;
                                case DataFormat.Complex32:
                                    ChunkFloats(completeEventHandler, args as CompleteEventArgs);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("IQPairsAlgorithm.FireComplete()", ex);

                    // fail safe deregister stale listeners
                    if (completeEventHandler == null || ex is SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(completeEventHandler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Returns true if any information entry has Error severity. An empty list counts as no
        /// errors.
        /// </summary>
        private bool CheckForErrors(CompleteEventArgs args)
        {
            for (int i = 0; i < args.ResultInformation.Length; i++)
            {
                if (args.ResultInformation[i].Severity == InformationType.Error)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Results of at most ChunkSize doubles go in one call with chunk count 0. Larger results
        /// are split; for example, 1000 points, or 2000 doubles, with a ChunkSize of 800 give a
        /// count of 3 and chunks of 800, 800 and 400. The same args object is reused for each
        /// chunk, and each call is awaited before the shared chunk buffer is refilled.
        /// </summary>
        private void ChunkDoubles(CompleteEventHandler caller, CompleteEventArgs args)
        {
            double[] result;
            if ((args.AcquisitionPoints * 2) <= ChunkSize)
            {
                result = GetNextChunk(0, args.AcquisitionPoints * 2);

                args.setData(result);
                args.setChunkCount(0);
                args.setChunkIndex(0);
                caller.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), 0);
                if (!(m_AutoResetEvent.WaitOne(60000, false)))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.ChunkDoubles() - BeginInvoke() timed out");
                }
            }
            else
            {
                int chunkIndex = 0;
                // The chunk count is rounded up, so a final partial chunk is counted.
                args.setChunkCount((int)Math.Ceiling((args.AcquisitionPoints * 2) / (double)ChunkSize));
                for (int index = 0; index < (args.AcquisitionPoints * 2);)
                {
                    int pointsToCopy = Math.Min(ChunkSize, ((args.AcquisitionPoints * 2) - index));
                    result = GetNextChunk(index, pointsToCopy);

                    args.setChunkIndex(chunkIndex++);
                    args.setData(result);
                    caller.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), 0);
                    if (!(m_AutoResetEvent.WaitOne(60000, false)))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.ChunkDoubles() - BeginInvoke() timed out");
                    }
                    index += pointsToCopy;
                }
            }
        }

        /// <summary>
        /// Float version of ChunkDoubles, using ChunkSizeFloat and the Complex32 output buffer.
        /// </summary>
        private void ChunkFloats(CompleteEventHandler caller, CompleteEventArgs args)
        {
            float[] result;
            if ((args.AcquisitionPoints * 2) <= ChunkSizeFloat)
            {
                result = GetNextChunkFloat(0, args.AcquisitionPoints * 2);

                args.setDataFloat(result);
                args.setChunkCount(0);
                args.setChunkIndex(0);
                caller.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), 0);
                if (!(m_AutoResetEvent.WaitOne(60000, false)))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.ChunkFloats() - BeginInvoke() timed out");
                }
            }
            else
            {
                int chunkIndex = 0;
                args.setChunkCount((int)Math.Ceiling(((args.AcquisitionPoints * 2) / (double)ChunkSizeFloat)));
                for (int index = 0; index < (args.AcquisitionPoints * 2); )
                {
                    int pointsToCopy = Math.Min(ChunkSizeFloat, ((args.AcquisitionPoints * 2) - index));
                    result = GetNextChunkFloat(index, pointsToCopy);

                    args.setChunkIndex(chunkIndex++);
                    args.setDataFloat(result);
                    caller.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), 0);
                    if (!(m_AutoResetEvent.WaitOne(60000, false)))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.ChunkFloats() - BeginInvoke() timed out");
                    }
                    index += pointsToCopy;
                }
            }
        }

        /// <summary>
        /// Always signals the AutoResetEvent in finally, even when EndInvoke throws, so a waiting
        /// sender is released without running into its 60 second timeout.
        /// </summary>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler completeEventHandler = null;
            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                completeEventHandler = (CompleteEventHandler)asyncResult.AsyncDelegate;

                completeEventHandler.EndInvoke(asyncResult);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("IQPairsAlgorithm.CompleteCallback()", ex);

                // fail safe deregister stale listeners
                if (completeEventHandler == null || ex is SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "IQPairsAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    m_CompleteEventsHashtable.Remove(completeEventHandler);
                }
            }
            finally
            {
                m_AutoResetEvent.Set();
            }
        }

        #endregion

        #endregion

        #endregion
    }
}
