/*
 * Measures signal power at one tuned frequency on a real or virtual receiver and delivers the
 * results to subscribed event handlers. Execute clones the request and calls ConfigureHardware.
 * When SyncWithHWRequired is set, ConfigureHardware resolves bandwidth, time, points and
 * decimation through ComputeResolvedParameters and keeps them in m_ResolvedSettings and the
 * m_Actual* fields for later runs. It then takes one of two paths. When temperature compensation
 * is disabled, one receiver power reading is copied into every point. Otherwise an I/Q capture is
 * taken and up to three detectors turn each group of decimated I/Q pairs into one dBm bucket. The
 * outputs are passed to handlers held in per-event hashtables, asynchronously when the handler's
 * target is a remoting proxy.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting;
using System.Net.Sockets;


using Agilent.ObtPhysics;
using Agilent.Physics.Logging;
using Agilent.Physics;

using Agilent.SAPhysics;
using Agilent.SAPhysics.Alignment;
using Agilent.SAPhysics.NoiseSource;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.PowerServo;
using Agilent.SAPhysics.DSPSignal;

using Agilent.SAPhysics.PowerRanging;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.SAPhysics.IQPairs;
// ReSharper disable ClassNeverInstantiated.Global
// ReSharper disable InconsistentNaming

namespace Agilent.SAPhysics.PowerAcquisition
{
    /// <summary>
    /// Holds all state for one acquisition in instance fields: cloned inputs, resolved settings,
    /// sample and detector buffers, and handler tables. Execute, the detector helpers and the fire
    /// methods all read and write these same fields. The fire methods serialize on the instance's
    /// own monitor; the acquisition path takes no lock.
    /// </summary>
    public class PowerAcquisitionAlgorithm : Agilent.SAPhysics.PhysicsBaseMeasurementAlgorithm, IPowerAcquisitionEventsAlgorithm
    {
        #region Private Data Members
        // legacy/algorithm object parameters and results
        PowerAcquisitionParameters m_Inputs;
        /// <summary>
        /// Final result returned through m_returnData and fired by FireComplete. A new object is
        /// created on every Execute.
        /// </summary>
        CompleteEventArgs m_Outputs;
        /// <summary>
        /// Per-point data container. It is the same object as m_Outputs when m_Outputs is also a
        /// NewDataEventArgs; otherwise Execute creates a separate instance.
        /// </summary>
        NewDataEventArgs	m_IncrementalOutputs = null;
        /// <summary>
        /// Set by Execute when m_Outputs cannot double as NewDataEventArgs. Only then do
        /// DoPowerAcquisition and DoZeroSpan call the private FireNewData.
        /// </summary>
        bool m_UseNewDataArgsForData;

        /// <summary>
        /// Made once in the constructor and attached to the receiver by SetupTriggerEventDelegates.
        /// The receiver can then raise wait-for-trigger and trigger events through this object's
        /// fire methods.
        /// </summary>
        HADS.SigAcq.FireWaitForTriggerDelegate m_FireWaitForTriggerDelegate;
        HADS.SigAcq.FireTriggerDelegate m_FireTriggerDelegate;

        // receiver acquisition data
        HADS.SigAcq.SacqIQResult m_SacqIQResult;

        // I/Q related data
        // Signal related data
        SegmentedMemoryPool<double> m_IQDataSegmentedMemoryPool;
        /// <summary>
        /// Wraps the interleaved I/Q buffer in m_SampleData. SetupResultBuffers hands it to
        /// m_SacqIQResult so that RetrieveIQResults has a signal object to fill.
        /// </summary>
        IQSignal m_IQSignal;
        double[] m_SampleData;
        /// <summary>
        /// Target segment for the detector helper currently running. DoDecimationDetector points it
        /// at one detector's segment just before a helper writes there, so the helpers must run
        /// right after that assignment.
        /// </summary>
        ArraySegmentEx<double> m_DecimatedData;
        /// <summary>
        /// One reusable segment per detector. Each is reallocated only when its MaxLength is below
        /// the point count, and is set to null when NumDetectors does not include that detector.
        /// </summary>
        ArraySegmentEx<double> m_Detector1DecimatedData = null;
        ArraySegmentEx<double> m_Detector2DecimatedData = null;
        ArraySegmentEx<double> m_Detector3DecimatedData = null;
        /// <summary>
        /// Copies of the detector segments in the format the caller asked for. They are kept
        /// between runs and reallocated only when the length changes, so the arrays handed out in
        /// events are reused.
        /// </summary>
        double[] m_Detector1OutputData = null;
        double[] m_Detector2OutputData = null;
        double[] m_Detector3OutputData = null;
        float[] m_Detector1OutputDataFloat = null;
        float[] m_Detector2OutputDataFloat = null;
        float[] m_Detector3OutputDataFloat = null;

        // I/Q Acquisition data
        int m_AcquisitionID = 0;

        // Phases of algorithm, for error reporting
        PowerAcquisitionStatus m_AlgorithmStatus = PowerAcquisitionStatus.Idle;

        // Data Sweep state between data segment collections
        bool m_AdcOverRanged = false;

        // Achieved acquisition parameters
        double m_ActualAcquisitionBW = 0;
        /// <summary>
        /// Settings actually achieved, filled by SyncWithInputs. They keep their values from the
        /// last successful sync until the next one, and SetOutputs reports them.
        /// </summary>
        int m_ActualAcquisitionPoints = 0;
        double m_ActualAcquisitionTime = 0;

        /// <summary>
        /// Last full set of resolved settings. It supplies the sample count, decimation and filter
        /// values to SetupDataBuffers, the detectors and GenerateFixedTunedAcquisitionParameters.
        /// </summary>
        HADS.SigAcq.PowAcqResolvedSettings m_ResolvedSettings;

        /// <summary>
        /// Chooses between DoPowerAcquisition (true) and DoZeroSpan (false). Execute sets it from
        /// the temperature compensation flag on each run.
        /// </summary>
        bool m_PowerAcquisitionUsed = false;

        // detector parameters
        // Mag squared to milliwatts algorithm
        // Power(dBm) = 10 x log10(Mag squared * MagSqrToMilliWatt)
        // MagSqrToMilliWatt = [10^((Extended Att Power - MasterOffset)/10)]/Sqrt(Channel Filter Gain^2 x Window Gain^2)
        // [10^((Extended Att Power - Master Offset)/10)]/Sqrt(1 x 1) = 10^((Extended Att Power - Master Offset)/10)
        // 19x216 / 32 = 128686.5
        // Power(dBm) = 10 log10(Mag squared) + 10 log10(19x216 / 32) = 10 log10(Mag squared) + 10 log10(128686.5) =  10 log10(Mag squared) + 10 log 128686.5 = 10 log10(Mag squared) + 50.9
        // MagSqrToMilliWatt = 10 ^ ((Extended Att Power - MasterOffset )/10)] / [6 dB - (Window gain in dB - 1 dB)
        //                   = 10 ^ ((Extended Att Power - MasterOffset ) / 10) / [6 dB  25 dB]
        //                   = [10 ^ ((Extended Att Power - MasterOffset )/10)] / 4
        // Power(dBm) = 10 x log10(Mag squared * MagSqrToMilliWatt)
        // Power(dBm) = 10 x log10(Mag squared) + 10 * log10(MagSqrToMilliWatt)
        // 10 * log10(MagSqrToMilliWatt) = 10 * log10(10) = 10
        private static double MagSqrToMilliWatt = 10; // Requires update if the Master Offset value changes.
        /// <summary>
        /// logAvgDetect uses this limit to bound the largest product its multiply accumulator may
        /// reach before it must be flushed into a log. 10^(90/10) / 10 = 1e8, and the threshold
        /// becomes double.MaxValue / 1e8.
        /// </summary>
        private static double MaxExtAttPowerDbm = 90; // Hard coded in image.  Power transfer function requires update if this value changes.

        // Channel Filter variables.
        double m_chanFilterBW;
        /// <summary>
        /// Channel filter shape, bandwidth and alpha, copied from the resolved settings in
        /// SyncWithInputs. SetupPowerAcquisition sends them to the receiver.
        /// </summary>
        double m_chanFilterAlpha;
        ChannelFilterShapeEnum m_chanFilterShape;

        /// <summary>
        /// Names four detector slots numbered 0 to 3. The acquisition path handles three detectors,
        /// through the Detector1 to Detector3 fields.
        /// </summary>
        enum Detectors
        {
            Detector1 = 0,
            Detector2 = 1,
            Detector3 = 2,
            Detector4 = 3,
        };

        /// <summary>
        /// One table per event kind, created on the first add. Each key is a handler delegate and
        /// each value is the subscriber Guid used by the fire methods to filter. Adding an existing
        /// key does nothing.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable = null;
        private Hashtable m_NewDataEventsHashtable = null;
        private Hashtable m_TriggerEventsHashtable = null;
        private Hashtable m_WaitForTriggerEventsHashtable = null;

        #endregion		// Private Data Members

        #region Public Constructor
        /// <summary>
        /// Creates the wait-for-trigger handler and the two receiver callback delegates once, so
        /// that add and remove calls see the same delegate instances. It also binds the I/Q signal
        /// to a segmented pool drawn from MemoryManager.ArrayManagerDouble.
        /// </summary>
        public PowerAcquisitionAlgorithm(Agilent.Physics.PhysicsServer server) 
            : base(server)
        {
            m_waitForTriggerHandler = new WaitForTriggerEventHandler(OnWaitingForTrigger);
            m_FireWaitForTriggerDelegate = new HADS.SigAcq.FireWaitForTriggerDelegate(FireWaitForTrigger);
            m_FireTriggerDelegate = new HADS.SigAcq.FireTriggerDelegate(FireTrigger);

            m_SacqIQResult = new HADS.SigAcq.SacqIQResult();
            m_IQDataSegmentedMemoryPool = new SegmentedMemoryPool<double>(MemoryManager.ArrayManagerDouble);
            m_IQSignal = new IQSignal(m_IQDataSegmentedMemoryPool);
            m_AlgorithmStatus = PowerAcquisitionStatus.Idle;
        }
        #endregion		// Public Constructor

        #region Private Methods

        /// <summary>
        /// Computes what an acquisition would achieve without driving the hardware. It returns
        /// CompleteEventArgs with the resolved points, time and bandwidth. If the computation
        /// reports failure, those values are zeros. Exceptions are logged and an object is still
        /// returned.
        /// </summary>
        protected override EventArgs LockedPreviewSettings(Agilent.Physics.IPhysicsParameters parameters)
        {
            PowerAcquisitionParameters acquisitionParameters = parameters as PowerAcquisitionParameters;
            // Works on a clone so the caller's parameters are not changed. In the
            // temperature-compensation-disabled branch, ComputeResolvedParameters also writes
            // m_ResolvedSettings.AcquisitionPoints, so a preview changes that field.
            acquisitionParameters = acquisitionParameters.Clone() as PowerAcquisitionParameters;
            CompleteEventArgs returnValue = new CompleteEventArgs();

            try
            {
                if (acquisitionParameters.FrontEndSetup == null)
                    ErrorUtil.InsertAndTraceError(this, ReportEnumType.MSG_TYPE_ERROR, null,
                                                  "FrontEndSetup missing");

                bool isOutputComplete = (returnValue == null);

                // The receiver is chosen from the request's own location type, not from
                // m_Receiver, so a preview does not change the receiver used by Execute.
                IPimReceiver pimReceiver = ((acquisitionParameters.DataSourceLocationType == DataSource.LocationType.Real)
                                                                ? m_realReceiver : m_virtualReceiver);
                HADS.SigAcq.PowAcqResolvedSettings resolvedPowAcqSettings;
                bool isComputationSuccessful = ComputeResolvedParameters(acquisitionParameters,
                                                                         out resolvedPowAcqSettings,
                                                                         pimReceiver);
                // ComputeResolvedParameters fills resolvedPowAcqSettings in both outcomes. On a
                // false result the preview reports zeros instead of the clamped values it
                // computed.
                if (isComputationSuccessful)
                {
                    returnValue.SetAcquisitionPoints(resolvedPowAcqSettings.AcquisitionPoints);
                    returnValue.SetActualAcquisitionTime(resolvedPowAcqSettings.AcquisitionTime);
                    returnValue.SetActualAcquisitionBW(resolvedPowAcqSettings.AcquisitionBW);
                    if (isOutputComplete == false)
                    {
                        returnValue.SetNumberOfBuckets(resolvedPowAcqSettings.AcquisitionPoints);
                        returnValue.SetADCOverRange(false);
                        returnValue.SetRequestID(acquisitionParameters.RequestID);
                    }
                }
                else
                {
                    returnValue.SetAcquisitionPoints(0);
                    returnValue.SetActualAcquisitionTime(0);
                    returnValue.SetActualAcquisitionBW(0);
                    if (isOutputComplete == false)
                    {
                        returnValue.SetNumberOfBuckets(0);
                        returnValue.SetADCOverRange(false);
                        returnValue.SetRequestID(acquisitionParameters.RequestID);
                    }
                }
            }
            catch(Exception e)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.MSG_TYPE_EXCEPTION_CAUGHT, null,
                                                  e);
            }
            return returnValue;
        }

        /// <summary>
        /// Entry point for one acquisition. It clones the inputs, picks the receiver, allocates
        /// outputs and runs ConfigureHardware. Errors are caught so that the finally block always
        /// removes handlers, attaches error info and the request ID, and publishes m_Outputs as
        /// m_returnData.
        /// </summary>
        public override void Execute(Agilent.Physics.IPhysicsParameters parameters)
        {
            // Plain assignment, which clears the phase bits set by the previous run. The later
            // phases OR their bits in.
            m_AlgorithmStatus = PowerAcquisitionStatus.Execute;

            try
            {
                // make a local copy of the facade inputs
                m_Inputs = (parameters as PowerAcquisitionParameters).Clone() as PowerAcquisitionParameters;

                // assign these parameters to Physics inher
                m_Receiver = ((m_Inputs.DataSourceLocationType == DataSource.LocationType.Real)
                             ? m_realReceiver : m_virtualReceiver);

                // allocate the outputs objects
                m_Outputs = new CompleteEventArgs();
                // If CompleteEventArgs is also a NewDataEventArgs, one object carries both the
                // per-point data and the completion summary.
                m_IncrementalOutputs = m_Outputs as NewDataEventArgs;
                if (m_IncrementalOutputs == null)
                {
                    m_UseNewDataArgsForData = true;
                    m_IncrementalOutputs = new NewDataEventArgs();
                }

                // Use Power Acquisition only if Temp comp is disabled.
                // We want to use normal I/Q acquisition path if Temp comp is enabled.
                // Calibration fixture will control temp comp enable / disable.
                if (PimAlignmentAlgorithm.DisableTemperatureCompensation == true)
                {
                    m_PowerAcquisitionUsed = true;
                }
                else
                {
                    m_PowerAcquisitionUsed = false;
                }

                // Any exception thrown here (for example from DoZeroSpan or a missing front-end
                // setup) goes to the catch below.
                ConfigureHardware();
            }
            catch (Exception e)
            {
                // The data arrays are cleared and the point count is zeroed so that a failed run
                // does not report the previous run's data.
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.MSG_TYPE_EXCEPTION_CAUGHT, null, e);
                m_IncrementalOutputs.SetData1(null);
                m_IncrementalOutputs.SetData2(null);
                m_IncrementalOutputs.SetData3(null);
                m_Outputs.SetAcquisitionPoints(0);
                // Setting this makes the next Execute rerun SyncWithInputs and recompute the
                // resolved settings.
                SyncWithHWRequired = true;		// algorithm error is essentially a hardware error also
            }
            finally
            {
                // Runs on success and on failure. It removes the wait-for-trigger handler that
                // ConfigureHardware added for this request's Guid.
                Cleanup();
                m_Outputs.setInformation(RetrieveErrorInfo());
                m_Outputs.SetRequestID(m_Inputs.RequestID);  // Server sets this, so this line can be removed later
                m_returnData = m_Outputs;
            }
        }

        /// <summary>
        /// Passes the abort to the server first and traces any failure. FireAbort runs in the
        /// finally block, so subscribers are told of the abort even if AbortParameter threw, as
        /// long as parameters is not null.
        /// </summary>
        public override void Abort(Agilent.Physics.IPhysicsParameters parameters)
        {	// share base code
            try
            {
                m_server.AbortParameter(parameters);

            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException("PowerAcquisitionAlgorithm.Abort()", e);
            }
            finally
            {
                // FireAbort is skipped for null parameters.
                if (parameters != null)
                {
                    FireAbort(parameters);
                }
            }
        }

        /// <summary>
        /// Delivers m_Outputs through the public FireComplete below, which handles per-handler
        /// filtering and remoting dispatch.
        /// </summary>
        public override void FireComplete()
        {	// fire completion event to the registered subscribers
            FireComplete(this, m_Outputs); // Physics base class
        }

        /// <summary>
        /// Fills the incremental outputs through SetOutputs and tags them with error info and the
        /// request ID. They are fired only when at least one bucket exists.
        /// </summary>
        private void FireNewData()
        {
            SetOutputs(m_IncrementalOutputs);
            m_IncrementalOutputs.setInformation(RetrieveErrorInfo());
            m_IncrementalOutputs.SetRequestID(m_Inputs.RequestID);  // Server sets this, so this line can be removed later
            // SetOutputs sets NumberOfBuckets to m_ActualAcquisitionPoints. When the resolved
            // point count is 0, no new-data event is raised.
            if (m_IncrementalOutputs.NumberOfBuckets > 0)
            {
                FireNewData(this, m_IncrementalOutputs);
            }
        }

        /// <summary>
        /// Called from Execute's finally block. It undoes AddEventHandlers so handlers do not pile
        /// up across runs.
        /// </summary>
        private void Cleanup()
        {
            RemoveEventHandlers();
        }

        /// <summary>
        /// Runs the setup steps in a fixed order. Sync must finish before SetupDataBuffers, because
        /// buffer sizes come from m_ResolvedSettings.Samples. SetupResultBuffers must run before
        /// the I/Q capture so that the result object has a signal to fill. If the sync fails, an
        /// error is logged and no acquisition happens.
        /// </summary>
        private void ConfigureHardware()
        {
            if (CheckResourceAvailability())
            {
                // PrepareRoles and CheckResourceAvailability only record phase bits in
                // m_AlgorithmStatus.
                PrepareRoles();

                AddEventHandlers();

                ResetSweepState();

                AdjustInputParameters();

                // cause hardware personality to perform initial hardware power up and set up operations
                if (SyncWithHWRequired == true)
                {
                    // Reached only on the first run or after an error. Otherwise the previously
                    // resolved settings and trigger delegates are reused as they are.
                    if (SyncWithInputs() == false)
                    {
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.MSG_TYPE_ERROR, null, "Requested acquisition bandwidth cannot be met with the requested acquisition time and points");
                        // Leaving the flag set makes the next Execute try the sync again instead
                        // of using settings that could not be met.
                        SyncWithHWRequired = true;					// need sync hw on next entry
                        return;
                    }
                    else
                    {
                        SyncWithHWRequired = false;					// don't need to do it again on next execution
                    }
                }
                // Grows m_SampleData when the newly resolved sample count needs more room and
                // rebinds the I/Q signal to it.
                SetupDataBuffers();								// uses latest sweep setting - and cycles
                SetupResultBuffers();

                // m_PowerAcquisitionUsed was chosen in Execute from the same temperature
                // compensation flag that ComputeResolvedParameters checks, so the path taken
                // matches how the settings were resolved.
                if( m_PowerAcquisitionUsed == true)
                {
                    DoPowerAcquisition();
                }
                else
                {
                    DoZeroSpan();
                }
            }
        }

        /// <summary>
        /// Sets the receiver's NoiseFigure flag to the value of the temperature compensation
        /// disable flag.
        /// </summary>
        private void SetupNoiseSourceControl()
        {
            // Only enable this if Temp comp is DISABLED!  If Temp comp is enabled the Calibration fixture
            // (currently JCalRev2.cs), will turn on and off the NFP path manually.
            if (PimAlignmentAlgorithm.DisableTemperatureCompensation == true)
            {
                m_Receiver.NoiseFigure = true;
            }
            else
            {
                m_Receiver.NoiseFigure = false;
            }
        }

        /// <summary>
        /// Power path: configures the receiver for a power reading, then fills every point with one
        /// measured value. Completion data is written to m_Outputs at the end.
        /// </summary>
        private void DoPowerAcquisition()
        {
            // check the inputs
            CheckInputs(m_Inputs);

            // Must come before RetrievePowerResults, because it sets up the VSA, the power
            // acquisition filter and the tuned frequency that the reading uses.
            SetupVsa();

            // acquire the sweep
            RetrievePowerResults();

            // Fill in the client buffers if we're using NewDataEventArgs.
            if (m_UseNewDataArgsForData == true)
            {
                // Sends the data that RetrievePowerResults stored in m_IncrementalOutputs.
                FireNewData();
            }

            // Only the summary fields are filled here. SetOutputs skips SetOutputBuffers while
            // temperature compensation is disabled, so the data arrays set by RetrievePowerResults
            // are kept.
            SetOutputs(m_Outputs);
        }

        /// <summary>
        /// Takes a single power reading and fills an array of m_ActualAcquisitionPoints doubles
        /// with it. When float output is requested it also fills a float array. The over-range flag
        /// from the reading is stored for SetOutputs, and the method always returns 0.
        /// </summary>
        private HADS.SacqReturnCODE RetrievePowerResults()
        {
            HADS.SacqReturnCODE returnCode = 0;
            bool dataFormatIsFloat = false;
            // Only DataFormatFloatArray selects float output. Every other format gets double data,
            // with Data1Float set to null.
            int dataFormat = (int)m_Inputs.DataFormat;
            if (dataFormat > (int)DataFormat.DataFormatArray
                && dataFormat == (int)DataFormat.DataFormatFloatArray)
            {
                dataFormatIsFloat = true;
            }
            else
            {
                dataFormatIsFloat = false;
            }

            bool overload = false;
            double[] data = null;
            float[] dataFloat = null;
 
            int dataAmount = m_ActualAcquisitionPoints;
            dataFloat = new float[dataAmount];

            data = new double[dataAmount];

            // Example: with 5 points and a reading of -20.0, data becomes five copies of -20.0. A
            // point count of 0 would make this index throw, and Execute would catch the exception.
            data[0] = ReadPower(ref overload);
            for (int i = 1; i < dataAmount; i++)
            {
                data[i] = (float)data[0];
            }

           if (dataFormatIsFloat)
            {
                for (int i = 0; i < dataAmount; i++)
                {
                    dataFloat[i] = (float)data[i];
                }
            }

            // Kept for SetOutputs, which copies it into the ADC over-range flag of the new-data
            // event.
            m_AdcOverRanged = overload;
            m_IncrementalOutputs.SetData1(data);
            m_IncrementalOutputs.SetData2(null);
            m_IncrementalOutputs.SetData3(null);
            m_IncrementalOutputs.SetData1Float(dataFormatIsFloat ? dataFloat : null);
            return returnCode;
        }

        /// <summary>
        /// Waits for the receiver's arm, trigger and done states, then returns its power reading.
        /// The receiver sets overload through the ref argument.
        /// </summary>
        private double ReadPower(ref bool overload)
        {
            // This is a temporary fix just to get us through B2.  We want this in the actual
            // Power Acquisition algorithm, not here but we need time to put it in so we're putting
            // it here temporarily
            ArmTrigger();

            return m_Receiver.ReadPower(ref overload);
        }

        /// <summary>
        /// The three waits run in order: arm, trigger, done. Each uses a timeout of 1.0 and
        /// TriggerTimeoutMode.DoNothing. The trigger and done waits also receive the current abort
        /// handler, so an abort can end them.
        /// </summary>
        private void ArmTrigger()
        {
            m_Receiver.WaitArm(true, TriggerTimeoutMode.DoNothing, 1.0);
            m_Receiver.WaitTrigger(true, TriggerTimeoutMode.DoNothing, 1.0, m_currentAbortHandler);
            m_Receiver.WaitDone(true, TriggerTimeoutMode.DoNothing, 1.0, m_currentAbortHandler);
        }

        /// <summary>
        /// The receiver calls run in this order: VSA and trigger setup, saving its acquisition
        /// states, power acquisition filter setup, then tuning to the center frequency. If a USB
        /// noise-source device is present, it is given the center frequency for its extra settling.
        /// </summary>
        private void SetupVsa()
        {
            HADS.SigAcq.VsaSetup vsaSetup = CopyToParamVsaSetup(m_Inputs);
            HADS.SigAcq.ReceiverTriggerInSetting trigIn = CopyParamToVsaTrigger(m_Inputs);
            m_Receiver.SetupVsa(vsaSetup, trigIn);

            // States are saved after SetupVsa and before the power acquisition configuration and
            // tuning change them.
            m_Receiver.SaveAcquisitionStates();

            SetupPowerAcquisition();

            m_Receiver.SetTestFreq(m_Inputs.CenterFrequency, 0, false);

            // For Nasty B2U USB modules, SettleAdditionalBasedOnFreq is used to increase settling time.
            HADS.USBNoiseSourceControl usbNSControl =
                HADS.UsbDeviceManager.Instance.GetUsbDevice<HADS.USBNoiseSourceControl>();
            // GetUsbDevice may return null when no such device is attached, and then this step is
            // skipped.
            if (usbNSControl != null)
            {
                usbNSControl.SettleAdditionalBasedOnFreq(m_Inputs.CenterFrequency);
            }
        }

        /// <summary>
        /// Builds the receiver's power acquisition setting from the channel filter fields and the
        /// achieved bandwidth and time. Those values come from SyncWithInputs, so they are the
        /// resolved values, not the requested ones.
        /// </summary>
        private void SetupPowerAcquisition()
        {
            HADS.SigAcq.RxChannleFilterSetting chanFilterSetting = new HADS.SigAcq.RxChannleFilterSetting(m_chanFilterShape, m_chanFilterBW, m_chanFilterAlpha);
            HADS.SigAcq.PwrAcqSetting setting = new HADS.SigAcq.PwrAcqSetting(chanFilterSetting, m_ActualAcquisitionBW, m_ActualAcquisitionTime);
            m_Receiver.ConfigurePowerAcquisition(setting);
        }

        /// <summary>
        /// Maps the request onto a VsaSetup with zero offset frequency and automatic IF bandwidth.
        /// Input power, peak-to-average ratio and mixer offset come from the front-end setup.
        /// </summary>
        private HADS.SigAcq.VsaSetup CopyToParamVsaSetup(PowerAcquisitionParameters inputs)
        {
            HADS.SigAcq.VsaSetup returnValue = new HADS.SigAcq.VsaSetup();
            returnValue.CenterFreq = inputs.CenterFrequency;
            returnValue.OffsetFreq = 0;
            returnValue.SignalInput = inputs.SignalInput;
            ModularFrontEndSetup feSetup = inputs.FrontEndSetup as ModularFrontEndSetup;
            // feSetup is null when FrontEndSetup is not a ModularFrontEndSetup. This dereference
            // then throws, and Execute's catch logs the exception.
            returnValue.InputPower = feSetup.NominalPower;
            // Power = 10log(Ppeak/Pave) = 10log(Vpeak/Vave)^2 When Pave = Vrms^2 = (Vave/sqrt(2))^2
            //       = 10log((Vpeak/Vave)^2 x (1/sqrt(2))^2)
            //       = 10log((Vpeak/Vave)^2) - 10log(2)
            returnValue.PeakToAverage = feSetup.PeakToAveragePowerRatio;
            returnValue.MixerLevelOffset = feSetup.MixerLevelOffset;

            // Auto IF bw mode setting 
            returnValue.IFBandWidthAutoMdoe = true;

            // The noise figure path follows the same temperature compensation flag as
            // SetupNoiseSourceControl.
            if (PimAlignmentAlgorithm.DisableTemperatureCompensation == true)
            {
                returnValue.NoiseFigurePath = true; // Only for UI and Web Coupling algorithm
            }
            else
            {
                returnValue.NoiseFigurePath = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Builds a trigger setting that always enables the VSA trigger. Delay, source, holdoff,
        /// level and slope are copied straight from the request.
        /// </summary>
        private HADS.SigAcq.ReceiverTriggerInSetting CopyParamToVsaTrigger(PowerAcquisitionParameters inputs)
        {
            HADS.SigAcq.ReceiverTriggerInSetting returnValue = new HADS.SigAcq.ReceiverTriggerInSetting();

            // switch both (vsa and rf) trigger to the same values
            returnValue.VsaTrigEnable = true;
            returnValue.VsaTriggerDelay = inputs.TriggerDelay;
            returnValue.VsaTriggerSelection = inputs.TriggerSource;
            returnValue.VsaTrigHoldOff = inputs.TriggerHoldoff;
            returnValue.VsaTrigLevel = inputs.TriggerLevel;
            returnValue.VsaTrigSlope = inputs.TriggerSlope;
            return returnValue;
        }

        /// <summary>
        /// Only records an error when FrontEndSetup is not a ModularFrontEndSetup. Execution
        /// continues afterwards.
        /// </summary>
        public void CheckInputs(PowerAcquisitionParameters parameters)
        {
            if(parameters.FrontEndSetup as ModularFrontEndSetup == null)
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.MSG_TYPE_ERROR, null, "FrontEndSetup should not be null");
            }
        }

        /// <summary>
        /// I/Q path: builds fixed-tuned I/Q parameters from the resolved settings, captures the
        /// samples and reduces them to buckets with the configured detectors. Either failure
        /// throws, which sends control to Execute's catch block.
        /// </summary>
        private void DoZeroSpan()
        {
            FixedTunedAcquisitionParameters fixedTuneAcqParams;
            HADS.SigAcq.SacqResolvedSettings resolvedSettings = new HADS.SigAcq.SacqResolvedSettings();
            // resolvedSettings is replaced inside the call with the receiver's PreviewIQ result.
            if (GenerateFixedTunedAcquisitionParameters(out fixedTuneAcqParams, ref resolvedSettings) == false)
            {
                throw new Exception("Cannot create FixedTunedAcquisitionParameters");
            }

            // Returns false on a trigger abort, on any other trigger error, or on a non-zero
            // setup, arm or retrieve code.
            if (DoIQAcquisition(fixedTuneAcqParams, resolvedSettings) == false)
            {
                throw new Exception("I/Q Acquisition failed");	// probably should have a PhysicsHardwareException or similar
            }

            // Reads m_SampleData, which DoIQAcquisition has just pointed at the result signal's
            // buffer.
            CalculateBuckets(m_SampleData);

            // Fill in the client buffers if we're using NewDataEventArgs.
            if (m_UseNewDataArgsForData == true)
            {
                FireNewData();
            }

            SetOutputs(m_Outputs);
        }

        /// <summary>
        /// Resolves settings for the current inputs and copies them into the m_Actual* and channel
        /// filter fields. For real hardware it also sets up the external reference. It then
        /// connects or disconnects the receiver trigger callbacks depending on whether a trigger
        /// source is set.
        /// </summary>
        private bool SyncWithInputs()
        {
            // Phase bit that is ORed in, so error reporting can tell how far the run got.
            m_AlgorithmStatus |= PowerAcquisitionStatus.SyncWithInputs;

            bool returnValue = true;
            HADS.SacqReturnCODE code = 0;	// sucess

            m_ResolvedSettings = new HADS.SigAcq.PowAcqResolvedSettings();

            // The values are copied only on success. On failure the m_Actual* fields keep their
            // earlier values, and ConfigureHardware stops before acquiring.
            if (ComputeResolvedParameters(m_Inputs, out m_ResolvedSettings, m_Receiver))
            {
                m_ActualAcquisitionBW = m_ResolvedSettings.AcquisitionBW;
                m_ActualAcquisitionTime = m_ResolvedSettings.AcquisitionTime;
                m_ActualAcquisitionPoints = m_ResolvedSettings.AcquisitionPoints;
                m_chanFilterShape = ConvertToChannelFilterShape(m_ResolvedSettings.ChanFilterShape);
                m_chanFilterBW = m_ResolvedSettings.ChanFilterBW;
                m_chanFilterAlpha = m_ResolvedSettings.ChanFilterAlpha;

                // Virtual receivers skip the external reference setup.
                if (m_Inputs.DataSourceLocationType == DataSource.LocationType.Real)
                {
                    SetupExternalModules();
                }

                // When TriggerSource is None, SubscribeToTriggerEvents is false and the receiver's
                // trigger callbacks are set to null.
                SetupTriggerEventDelegates(SubscribeToTriggerEvents);
            }
            else
            {
                returnValue = false;
            }

            return returnValue && (code == 0);
        }

        /// <summary>
        /// Translates the power request plus the resolved settings into IQPairsParameters. The
        /// receiver previews them and returns the achievable I/Q settings. Returns false with a
        /// null parameter object when no inputs have been set.
        /// </summary>
        private bool GenerateFixedTunedAcquisitionParameters(
            out FixedTunedAcquisitionParameters fixedTuneParameters,
            ref HADS.SigAcq.SacqResolvedSettings resolvedIQSettings)
        {
            bool success = false;
            if (m_Inputs != null)
            {
            IQPairsParameters parameters = new IQPairsParameters();
            parameters.AcquisitionPoints = m_ResolvedSettings.Samples;
            parameters.AcquisitionTime = m_ResolvedSettings.AcquisitionTime;
            parameters.ArbitrarySampleRate = true;
            parameters.ArbIFOutFreq = m_Inputs.ArbIFOutFreq;
            parameters.AuxIFOutType = m_Inputs.AuxIFOutType;
            parameters.CenterFrequency = m_Inputs.CenterFrequency;
            
            parameters.ChannelFilterAlpha = m_ResolvedSettings.ChanFilterAlpha;
            // The receiver expects a bandwidth relative to the sample rate. Example: 1 MHz over a
            // 4 MHz rate gives 0.25.
            parameters.ChannelFilterBandwidth = m_ResolvedSettings.ChanFilterBW / m_ResolvedSettings.SampleRate;
            parameters.ChannelFilterShape = ConvertToChannelFilterShape(m_ResolvedSettings.ChanFilterShape);
            // Fixed 256-tap channel filter. Its delay is half the tap count, so 128 samples.
            parameters.ChannelFilterTapCount = 256;
            parameters.ChannelFilterDelay = parameters.ChannelFilterTapCount / 2;

            parameters.DataFormat = ConvertToIQPairsDataFormat(m_Inputs.DataFormat);
            parameters.DataMarshallingObject = m_Inputs.DataMarshallingObject;
            parameters.DataSourceLocation = m_Inputs.DataSourceLocation;
            parameters.DataSourceLocationType = m_Inputs.DataSourceLocationType;
            parameters.DataSourceSimulationType = m_Inputs.DataSourceSimulationType;
            parameters.DCCoupled = m_Inputs.DCCoupled;
            parameters.ExternalReferenceFrequency = m_Inputs.ExternalReferenceFrequency;
            parameters.ExternalReferenceLockBWType = m_Inputs.ExternalReferenceLockBWType;
            parameters.ExternalRxInSwitch = m_Inputs.ExternalRxInSwitch;
            parameters.FilterShape = m_Inputs.FilterShape;

            parameters.FrameTrigOffsetOnce = m_Inputs.FrameTrigOffsetOnce;
            parameters.FrameTriggerPeriod = m_Inputs.FrameTrigPeriod;
            parameters.FrameTriggerSync = m_Inputs.FrameTrigSync;
            parameters.FrameTrigSyncGlitchMaskHigh = m_Inputs.FrameTrigSyncGlitchMaskHigh;
            parameters.FrameTrigSyncGlitchMaskLow = m_Inputs.FrameTrigSyncGlitchMaskLow;
            parameters.FrequencyReferenceSource = m_Inputs.FrequencyReferenceSource;

            parameters.FrontEndSetup = m_Inputs.FrontEndSetup;
            parameters.IFBW = 0;
            
            parameters.LOMode = m_Inputs.LOMode;
            parameters.MixerSetup = m_Inputs.MixerSetup;
            // Sample period from the resolved rate. Example: 4 MHz gives 250 ns.
            parameters.SampleTime = 1.0/m_ResolvedSettings.SampleRate;
            parameters.SetupOnly = m_Inputs.SetupOnly;
            parameters.SignalInput = m_Inputs.SignalInput;
            parameters.Trigger1Output = m_Inputs.Trigger1Output;
            parameters.Trigger1OutputPolarity = m_Inputs.Trigger1OutputPolarity;
            parameters.Trigger2Output = m_Inputs.Trigger2Output;
            parameters.Trigger2OutputPolarity = m_Inputs.Trigger2OutputPolarity;
            parameters.TriggerDelay = m_Inputs.TriggerDelay;
            parameters.TriggerGlitchMaskHigh = m_Inputs.TriggerGlitchMaskHigh;
            parameters.TriggerGlitchMaskLow = m_Inputs.TriggerGlitchMaskLow;
            parameters.TriggerHoldoff = m_Inputs.TriggerHoldoff;
            parameters.TriggerLevel = m_Inputs.TriggerLevel;
            parameters.TriggerSlope = m_Inputs.TriggerSlope;
            parameters.TriggerSource = m_Inputs.TriggerSource;
            parameters.TriggerTimeout = m_Inputs.AutoTriggerTime;

            parameters.UseExternalSwitchBox = m_Inputs.UseExternalSwitchBox;
                success = true;
                // Wraps the I/Q parameters for the fixed-tuned receiver calls, then asks the
                // receiver to preview them into a new resolved settings object.
                fixedTuneParameters = new FixedTunedAcquisitionParameters(parameters);
                resolvedIQSettings = new HADS.SigAcq.SacqResolvedSettings();
                m_Receiver.PreviewIQ(fixedTuneParameters, ref resolvedIQSettings);
            }
            else
            {
                fixedTuneParameters = null;
            }
            return success;
        }

        /// <summary>
        /// Maps the receiver's filter shape enum onto ChannelFilterShapeEnum one value at a time.
        /// Unknown and any unlisted value map to ChannelFilterUnknown.
        /// </summary>
        private ChannelFilterShapeEnum ConvertToChannelFilterShape(HADS.SigAcq.FilterShapeSelect arg)
        {
            ChannelFilterShapeEnum returnValue;
            switch(arg)
            {
                case HADS.SigAcq.FilterShapeSelect.GaussTopEdge:
                    returnValue = ChannelFilterShapeEnum.ChannelFilterGaussTop;
                    break;
                case HADS.SigAcq.FilterShapeSelect.RootIQuad:
                    returnValue = ChannelFilterShapeEnum.ChannelFilterIQuad;
                    break;
                case HADS.SigAcq.FilterShapeSelect.RootNyquist:
                    returnValue = ChannelFilterShapeEnum.ChannelFilterRootNyquist;
                    break;
                case HADS.SigAcq.FilterShapeSelect.RootRaisedCosine:
                    returnValue = ChannelFilterShapeEnum.ChannelFilterRootRaisedCosine;
                    break;
                case HADS.SigAcq.FilterShapeSelect.RootRaisedCosineAlpha35:
                    returnValue = ChannelFilterShapeEnum.ChannelFilterRootRaisedCosineAlpha35;
                    break;
                case HADS.SigAcq.FilterShapeSelect.Full26MHzBandwidth:
                    returnValue = ChannelFilterShapeEnum.ChannelFilterFull26MHzBandwidth;
                    break;
                case HADS.SigAcq.FilterShapeSelect.Variable200MHzBandwidth:
                    returnValue = ChannelFilterShapeEnum.ChannelFilterVariable200MHzBandwidth;
                    break;
                case HADS.SigAcq.FilterShapeSelect.Unknown:
                default:
                    returnValue = ChannelFilterShapeEnum.ChannelFilterUnknown;
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Same format test as RetrievePowerResults: only DataFormatFloatArray becomes Float32, and
        /// every other format is Double64.
        /// </summary>
        private Agilent.SAPhysics.IQPairs.DataFormat ConvertToIQPairsDataFormat(DataFormat arg)
        {
            Agilent.SAPhysics.IQPairs.DataFormat returnValue;
            int dataFormat = (int)arg;
            if (dataFormat > (int)DataFormat.DataFormatArray
                && dataFormat == (int)DataFormat.DataFormatFloatArray)
            {
                returnValue = Agilent.SAPhysics.IQPairs.DataFormat.Float32;
            }
            else
            {
                returnValue = Agilent.SAPhysics.IQPairs.DataFormat.Double64;
            }
            return returnValue;
        }

        // Physics
        private bool DoIQAcquisition(
            FixedTunedAcquisitionParameters iqParameters,
            HADS.SigAcq.SacqResolvedSettings resolvedSettings)
        {
            // Runs the receiver's I/Q steps in order: setup pairs, clear the mark, set up the
            // acquisition (which assigns m_AcquisitionID), arm, verify the trigger, and retrieve.
            // Each step runs only if the previous one returned 0. The method returns true only
            // when the last step reached returned 0.
            HADS.SacqReturnCODE returnCode = 0;
            returnCode = m_Receiver.SetupIQPairs(iqParameters, resolvedSettings, m_currentAbortHandler);
            if (0 == returnCode)
            {
                m_Receiver.ClearFeldsparMark1();

                m_Receiver.SetupIQAcquisition(ref m_AcquisitionID, m_currentAbortHandler);
                // A 1 ms pause between setup and arming.
                Thread.Sleep(1);
                m_AlgorithmStatus |= PowerAcquisitionStatus.DoSweepSegmentAcquisition;
                returnCode = m_Receiver.ArmIQAcquisition(m_AcquisitionID, m_currentAbortHandler);

                if (0 == returnCode)
                {
                    // A timeout is only a warning and the data is still retrieved, because the
                    // acquisition auto-triggered. An abort or any other code stops the capture and
                    // returns false.
                    returnCode = m_Receiver.VerifyTrigger(m_AcquisitionID, m_currentAbortHandler);
                    if (0 != returnCode)
                    {
                        if (HADS.SacqReturnCODE.TimedOut == returnCode)
                        {
                            insertWarning((int)ReportEnumType.MSG_TYPE_WARNING, "Timeout",
                                "Trigger Timeout", "Acquisition was auto-triggered");
                        }
                        else if (HADS.SacqReturnCODE.Aborted == returnCode)
                        {
                            insertError(ReportEnumType.MSG_TYPE_ABORTED,
                                "Acquisition was aborted");
                            return false;
                        }
                        else
                        {
                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.MSG_TYPE_EXCEPTION_CAUGHT, null,
                                                          "VerifyTrigger returned " + returnCode.ToString());
                            return false;
                        }
                    }

                    // On success the result's signal buffer and over-range flag replace the
                    // current sample data and flag. The buffer belongs to m_IQSignal, which
                    // SetupResultBuffers attached.
                    returnCode = m_Receiver.RetrieveIQResults(m_AcquisitionID, m_SacqIQResult, false, m_currentAbortHandler);
                    if (0 == returnCode)
                    {
                        // get sample set pointer.
                        m_SampleData = (double[])m_SacqIQResult.Signal.Data.Buffer;
                        // Now that we've gotten the data, check if we've ADCOverRanged
                        m_AdcOverRanged = m_SacqIQResult.ADCOverRange;
                    }
                }
            }

            return (0 == returnCode);
        }

        /// <summary>
        /// Always runs detector 1. Detectors 2 and 3 run only when NumDetectors is more than 1 or
        /// more than 2; otherwise their segments are set to null so SetOutputBuffers reports no
        /// data for them.
        /// </summary>
        private void CalculateBuckets(double[] sampleData)
        {
            DoDecimationDetector(sampleData, ref m_Detector1DecimatedData, m_Inputs.DetectorMode1, m_Inputs.AverageDetectorType1);

            if (m_Inputs.NumDetectors > 1)
            {
                DoDecimationDetector(sampleData, ref m_Detector2DecimatedData, m_Inputs.DetectorMode2, m_Inputs.AverageDetectorType2);
            }
            else
            {
                m_Detector2DecimatedData = null;
            }

            if (m_Inputs.NumDetectors > 2)
            {
                DoDecimationDetector(sampleData, ref m_Detector3DecimatedData, m_Inputs.DetectorMode3, m_Inputs.AverageDetectorType3);
            }
            else
            {
                m_Detector3DecimatedData = null;
            }
        }

        /// <summary>
        /// Gets or resizes the detector's output segment to AcquisitionPoints. It then sets
        /// m_DecimatedData and runs the detector chosen by detectorMode. Each detector reduces
        /// Decimation consecutive I/Q pairs into one dBm value.
        /// </summary>
        private void DoDecimationDetector(double[] inputBuffer
            , ref ArraySegmentEx<double> decimatedData
            , Agilent.Physics.DetectorMode detectorMode
            , Agilent.Physics.VBWAverageType averageType)
        {
            int dataAmount = m_ResolvedSettings.AcquisitionPoints;

            // An existing segment is reused when its capacity is enough. Otherwise a new one comes
            // from MemoryManager and is returned through the ref argument.
            if (decimatedData == null
                || decimatedData.MaxLength < dataAmount)
            {
                decimatedData = MemoryManager.GetSegmentDouble(dataAmount);
            }
            else
            {
                decimatedData.Resize(dataAmount);
            }
            // Must be set before the detector helpers run, because they write into
            // m_DecimatedData, not into decimatedData.
            m_DecimatedData = decimatedData;

            // Now do decimation
            switch (detectorMode)
            {
                // Average and RMS modes both go to avgDetect, and averageType then chooses log,
                // power or voltage averaging.
                case DetectorMode.Average:
                case DetectorMode.RMS:
                    avgDetect(averageType, inputBuffer, dataAmount, m_ResolvedSettings.Decimation);
                    break;

                case DetectorMode.MaxPeak:
                    maxDetect(inputBuffer, dataAmount, m_ResolvedSettings.Decimation);
                    break;

                case DetectorMode.MinPeak:
                    minDetect(inputBuffer, dataAmount, m_ResolvedSettings.Decimation);
                    break;

                case DetectorMode.RosenFell:
                    rosenfellDetect(inputBuffer, dataAmount, m_ResolvedSettings.Decimation);
                    break;

                case DetectorMode.Sample:
                    sampleDetect(inputBuffer, dataAmount, m_ResolvedSettings.Decimation);
                    break;

                // Unsupported modes are traced and handled as Sample.
                default:
                    Trace.WriteLine("DoZeroSpan - Unsupported DetectorMode." + detectorMode.ToString());
                    sampleDetect(inputBuffer, dataAmount, m_ResolvedSettings.Decimation);
                    detectorMode = DetectorMode.Sample;
                    break;
            }
        }

        /// <summary>
        /// Takes the first I/Q pair of each group of decimation pairs and converts its squared
        /// magnitude to dBm. Example: I = 0.1 and Q = 0 give 0.01 × 10 = 0.1, which is -10 dBm. A
        /// zero sample gives Log10(0), which is negative infinity.
        /// </summary>
        private void sampleDetect(double[] inputBuffer, int dataAmount, int decimation)
        {
            double[] outputBuffer = m_DecimatedData.InnerArray();
            int outputBufferOffset = m_DecimatedData.InnerLowerBound;
            for (int i = 0; i < dataAmount; i++)
            {
                int indx = 2 * (i * decimation);
                double powerLinear = ((inputBuffer[indx] * inputBuffer[indx]) + (inputBuffer[indx + 1] * inputBuffer[indx + 1])) * MagSqrToMilliWatt;
                outputBuffer[outputBufferOffset + i] = 10 * Math.Log10(powerLinear);
            }
        }

        /// <summary>
        /// Keeps the largest squared magnitude among the pairs of each group and converts it to
        /// dBm. The running peak starts at 0, so an all-zero group gives negative infinity.
        /// </summary>
        private void maxDetect(double[] inputBuffer, int dataAmount, int decimation)
        {
            double[] outputBuffer = m_DecimatedData.InnerArray();
            int outputBufferOffset = m_DecimatedData.InnerLowerBound;
            for (int i = 0; i < dataAmount; i++)
            {
                // Float Detectors return - Max
                double peakMagSqr = 0.0;
                // Bucket i covers samples i × decimation up to (i + 1) × decimation - 1.
                int indxOffset = i * decimation;
                for (int j = 0; j < decimation; j++)
                {
                    int indx = 2 * (indxOffset + j);
                    double instantMagSqr = (inputBuffer[indx] * inputBuffer[indx]) + (inputBuffer[indx + 1] * inputBuffer[indx + 1]);
                    if (peakMagSqr < instantMagSqr)
                    {
                        peakMagSqr = instantMagSqr;
                    }
                }

                double powerLinear = peakMagSqr * MagSqrToMilliWatt;
                outputBuffer[outputBufferOffset + i] = 10 * Math.Log10(powerLinear);
            }
        }

        /// <summary>
        /// Keeps the smallest squared magnitude in each group, starting from 999999, and converts
        /// it to dBm.
        /// </summary>
        private void minDetect(double[] inputBuffer, int dataAmount, int decimation)
        {
            double[] outputBuffer = m_DecimatedData.InnerArray();
            int outputBufferOffset = m_DecimatedData.InnerLowerBound;
            for (int i = 0; i < dataAmount; i++)
            {
                /* Float Detectors return - Min */
                double minMagSqr = 999999;
                int indxOffset = i * decimation;
                for (int j = 0; j < decimation; j++)
                {
                    int indx = 2 * (indxOffset + j);
                    double instantMagSqr = (inputBuffer[indx] * inputBuffer[indx]) + (inputBuffer[indx + 1] * inputBuffer[indx + 1]);
                    if (minMagSqr > instantMagSqr)
                    {
                        minMagSqr = instantMagSqr;
                    }
                }

                double powerLinear = minMagSqr * MagSqrToMilliWatt;
                outputBuffer[outputBufferOffset + i] = 10 * Math.Log10(powerLinear);
            }
        }

        /// <summary>
        /// Alternates between peak and minimum by bucket: even buckets (0, 2, ...) take the largest
        /// squared magnitude and odd buckets take the smallest. The extremum is then converted to
        /// dBm.
        /// </summary>
        private void rosenfellDetect(double[] inputBuffer, int dataAmount, int decimation)
        {
            double[] outputBuffer = m_DecimatedData.InnerArray();
            int outputBufferOffset = m_DecimatedData.InnerLowerBound;
            bool findMax = true;
            for (int i = 0; i < dataAmount; i++)
            {
                // A peak search starts from 0 and a minimum search starts from 999999, as in
                // maxDetect and minDetect.
                double extrema = (findMax ? 0 : 999999);
                int indxOffset = i * decimation;
                for (int j = 0; j < decimation; j++)
                {
                    int indx = 2 * (indxOffset + j);
                    double instantMagSqr = (inputBuffer[indx] * inputBuffer[indx]) + (inputBuffer[indx + 1] * inputBuffer[indx + 1]);
                    if (findMax)
                    {
                        if (extrema < instantMagSqr)
                        {
                            extrema = instantMagSqr;
                        }
                    }
                    else
                    {
                        if (extrema > instantMagSqr)
                        {
                            extrema = instantMagSqr;
                        }
                    }
                }
                double powerLinear = extrema * MagSqrToMilliWatt;
                outputBuffer[outputBufferOffset + i] = 10 * Math.Log10(powerLinear);
                // Switches mode after every bucket. The pattern always starts with a peak at
                // bucket 0.
                findMax = (findMax ? false : true);
            }
        }

        /// <summary>
        /// Dispatches on averageType. The output segment comes from m_DecimatedData. Types that are
        /// not listed use RMS averaging.
        /// </summary>
        private void avgDetect(VBWAverageType averageType, double[] inputBuffer, int dataAmount, int decimation)
        {
            double[] outputBuffer = m_DecimatedData.InnerArray();
            int outputBufferOffset = m_DecimatedData.InnerLowerBound;
            switch (averageType)
            {
                case VBWAverageType.Log:
                    logAvgDetect(inputBuffer, outputBuffer, outputBufferOffset, dataAmount, decimation);
                    break;
                case VBWAverageType.RMS:
                    rmsAvgDetect(inputBuffer, outputBuffer, outputBufferOffset, dataAmount, decimation);
                    break;
                case VBWAverageType.Voltage:
                    voltAvgDetect(inputBuffer, outputBuffer, outputBufferOffset, dataAmount, decimation);
                    break;
                default:
                    rmsAvgDetect(inputBuffer, outputBuffer, outputBufferOffset, dataAmount, decimation);
                    break;
            }
        }

        /// <summary>
        /// Averages the dB values of the samples in each group, which equals 10 × log10 of the
        /// geometric mean of the squared magnitudes. To avoid one log per sample, squared
        /// magnitudes are multiplied into an accumulator, and its log is taken only when the
        /// product gets too large or underflows. Example: 0.01 and 0.1 give a product of 0.001 and
        /// a log of -3, so 10 × -3 / 2 + 10 = -5 dBm, the mean of -10 and 0 dBm.
        /// </summary>
        private void logAvgDetect(double[] inputBuffer, double[] outputBuffer, int outputBufferOffset, int dataAmount, int decimation)
        {
            // With MagSqrToMilliWatt = 10, this adds 10 dB to every bucket.
            double linearToDbm = 10 * Math.Log10(MagSqrToMilliWatt);
            // atten is 1e8. A product at or above double.MaxValue / 1e8 is flushed, which leaves
            // headroom before overflow. Samples at or below 1e-19 are clamped, so each one adds
            // exactly log10(1e-19) = -19.
            double atten = Math.Pow(10, MaxExtAttPowerDbm / 10) / MagSqrToMilliWatt;
            double overFlowProduct = double.MaxValue / atten;
            double minLogPower = Math.Pow(10, -18.0) / MagSqrToMilliWatt;
            for (int i = 0; i < dataAmount; i++)
            {
                // This flag is set to true, so the accumulator branch below is the one that runs.
                bool anyNaN = true;
                double avgLogPower = 0.0;
                double multiplyAccumulator = 1.0;
                int indxOffset = i * decimation;
                if (anyNaN)
                {
                    for (int j = 0; j < decimation; j++)
                    {
                        int indx = 2 * (indxOffset + j);
                        double instantMagSqr = (inputBuffer[indx] * inputBuffer[indx]) + (inputBuffer[indx + 1] * inputBuffer[indx + 1]);
                        // Clamped samples are not multiplied into the accumulator. Without the
                        // clamp, a zero sample would drive the product to zero and the log to
                        // negative infinity.
                        if (instantMagSqr <= minLogPower)
                        {
                            avgLogPower += Math.Log10(minLogPower);
                        }
                        else
                        {
                            double instantPower = multiplyAccumulator * instantMagSqr;
                            // The log of the full product is added and the accumulator starts
                            // again at 1, so the sample is counted exactly once.
                            if (instantPower >= overFlowProduct)
                            {
                                avgLogPower += Math.Log10(instantPower);
                                multiplyAccumulator = 1;
                            }
                            else if (instantPower <= 0)
                            {
                                // A product that underflowed to 0 is dropped. The log of the old
                                // accumulator is added instead, and a new accumulator starts from
                                // the current sample.
                                avgLogPower += Math.Log10(multiplyAccumulator);
                                multiplyAccumulator = instantMagSqr;
                            }
                            else
                            {
                                multiplyAccumulator = instantPower;
                            }
                        }
                    }
                }
                else
                {
                    for (int j = 0; j < decimation; j++)
                    {
                        int indx = 2 * (indxOffset + j);
                        double instantMagSqr = (inputBuffer[indx] * inputBuffer[indx]) + (inputBuffer[indx + 1] * inputBuffer[indx + 1]);
                        avgLogPower += Math.Log10(instantMagSqr);
                    }
                }
                // Adds whatever product remains after the last sample of the group. The total is
                // then divided by decimation to form the mean.
                avgLogPower += Math.Log10(multiplyAccumulator);
                outputBuffer[outputBufferOffset + i] = 10 * avgLogPower / (decimation) + linearToDbm;
            }
        }

        /// <summary>
        /// Averages squared magnitudes in the linear domain, then converts the mean to dBm.
        /// Example: 0.01 and 0.1 give 0.11 × 10 / 2 = 0.55, which is about -2.6 dBm.
        /// </summary>
        private void rmsAvgDetect(double[] inputBuffer, double[] outputBuffer, int outputBufferOffset, int dataAmount, int decimation)
        {
            for (int i = 0; i < dataAmount; i++)
            {
                double rmsPower = 0.0;
                int indxOffset = i * decimation;
                for (int j = 0; j < decimation; j++)
                {
                    int indx = 2 * (indxOffset + j);
                    double instantPower = (inputBuffer[indx] * inputBuffer[indx] + inputBuffer[indx + 1] * inputBuffer[indx + 1]);
                    rmsPower += instantPower;
                        
                }
                outputBuffer[outputBufferOffset + i] = 10 * Math.Log10(rmsPower * MagSqrToMilliWatt / (decimation));
            }
        }

        /// <summary>
        /// Averages the magnitudes (square roots of the squared magnitudes) and converts the mean
        /// to dBm with 20 × log10. The square root of MagSqrToMilliWatt keeps the scaling
        /// consistent with power. Example: magnitudes 0.1 and 0.316 have a mean of 0.208; times
        /// 3.162 that is 0.658, about -3.6 dBm.
        /// </summary>
        private void voltAvgDetect(double[] inputBuffer, double[] outputBuffer, int outputBufferOffset, int dataAmount, int decimation)
        {
            double offset = Math.Sqrt(MagSqrToMilliWatt);
            for (int i = 0; i < dataAmount; i++)
            {
                double voltDetect = 0.0;
                int indxOffset = i * decimation;
                for (int j = 0; j < decimation; j++)
                {
                    int indx = 2 * (indxOffset + j);
                    double instantMag = (inputBuffer[indx] * inputBuffer[indx] + inputBuffer[indx + 1] * inputBuffer[indx + 1]);
                    voltDetect += Math.Sqrt(instantMag);
                }
                // The value is stored as a float before being written into the double segment.
                outputBuffer[outputBufferOffset + i] = (float)(20 * Math.Log10(voltDetect * offset / decimation));
            }
        }

        /// <summary>
        /// Applies the requested reference source and frequency to the external reference hardware,
        /// if the hardware manager has one. Failures are logged, and the sync still counts as
        /// successful.
        /// </summary>
        private void SetupExternalModules()
        {
            IPimReference externRefSrc =
                    (IPimReference)m_HardwareManager.GetHardware(HwDeploymentType.ExternalRefSource);

            if (externRefSrc != null)
            {
                try
                {
                    externRefSrc.Setup(m_Inputs.FrequencyReferenceSource, m_Inputs.ExternalReferenceFrequency);
                }
                catch (Exception e)
                {
                    ErrorUtil.InsertAndTraceException(this, ReportEnumType.MSG_TYPE_EXCEPTION_CAUGHT, null,
                                                  e);
                }
            }
        }

        /// <summary>
        /// Only records the phase bit.
        /// </summary>
        private void PrepareRoles()
        {
            m_AlgorithmStatus |= PowerAcquisitionStatus.PrepareRoles;
            // is there something to do? like talking with a service or resource manager
        }

        /// <summary>
        /// Connecting sets the receiver's trigger and wait-for-trigger callbacks to this object's
        /// delegates and clears the wait-to-arm callback. Disconnecting clears the trigger and
        /// wait-for-trigger callbacks.
        /// </summary>
        protected void SetupTriggerEventDelegates(bool connectDelegates)
        {
            if (connectDelegates)
            {
                m_Receiver.FireTriggerMethod = m_FireTriggerDelegate;
                m_Receiver.FireWaitForTriggerMethod = m_FireWaitForTriggerDelegate;
                m_Receiver.FireWaitingToArmTriggerMethod = null;
            }
            else
            {
                m_Receiver.FireTriggerMethod = null;
                m_Receiver.FireWaitForTriggerMethod = null;
            }
        }

        /// <summary>
        /// True only when inputs exist and TriggerSource is not None.
        /// </summary>
        bool SubscribeToTriggerEvents
        {
            get
            {
                bool subscribe = false;
                if (m_Inputs != null)
                    subscribe = m_Inputs.TriggerSource != TriggerSource.None;

                return subscribe;
            }
        }

        /// <summary>
        /// Registers the status-reporting handler under this request's Guid, so the Guid filter in
        /// FireWaitForTrigger lets it through. Cleanup removes it again.
        /// </summary>
        private void AddEventHandlers()
        {
            AddWaitForTriggerEventHandler(m_waitForTriggerHandler, m_Inputs.Guid);
        }

        /// <summary>
        /// Removes the handler under the same Guid that AddEventHandlers used. It does nothing if
        /// the handler is absent.
        /// </summary>
        private void RemoveEventHandlers()
        {
            RemoveWaitForTriggerEventHandler(m_waitForTriggerHandler, m_Inputs.Guid);
        }

        private void AdjustInputParameters()
        { // put any hardware specific "fix up" that is required of the m_Inputs class sruct
        }

        /// <summary>
        /// Always returns true, so ConfigureHardware always goes on to set up the acquisition.
        /// </summary>
        private bool CheckResourceAvailability()
        {
            bool returnValue = true;
            m_AlgorithmStatus |= PowerAcquisitionStatus.CheckResourceAvailability;
            return returnValue;
        }

        /// <summary>
        /// Resets the acquisition ID and the over-range flag before each run, so a value from an
        /// earlier run cannot leak into this run's results.
        /// </summary>
        private void ResetSweepState()
        {
            m_AcquisitionID = 0;
            m_AdcOverRanged = false;
        }

        /// <summary>
        /// Makes sure m_SampleData holds at least 2 × Samples doubles for interleaved I/Q, reusing
        /// a larger existing buffer. Example: 4040 resolved samples need 8080 doubles.
        /// </summary>
        private void SetupDataBuffers()
        {
            // allocate the required storage to acquisition the next sweep segment
            if (m_SampleData == null)
            {
                m_SampleData = new double[m_ResolvedSettings.Samples * 2];
            }
            else if (m_SampleData.Length < (m_ResolvedSettings.Samples * 2))
            {
                // Replaced only when too small. A buffer longer than needed is kept, and only the
                // assigned length is used.
                m_SampleData = new double[ m_ResolvedSettings.Samples * 2];
            }

            // must assign BEFORE point count, SetLength doesn't seem to extend the buffer
            m_IQSignal.AssignDataBuffer(m_SampleData, m_ResolvedSettings.Samples * 2);
        }

        /// <summary>
        /// Points the receiver result at the shared I/Q signal so that RetrieveIQResults writes
        /// into m_SampleData's wrapper.
        /// </summary>
        private void SetupResultBuffers()
        {
            m_SacqIQResult.Signal = m_IQSignal;
        }

        /// <summary>
        /// Fills whichever parts the object supports. Completion fields come from the achieved
        /// settings. New-data fields get the bucket count, the over-range flag and, on the I/Q
        /// path, the detector arrays.
        /// </summary>
        private void SetOutputs(PhysicsResultEventArgs outputs)
        {
            CompleteEventArgs complete = outputs as CompleteEventArgs;
            if (complete != null)
            {
                complete.SetActualAcquisitionBW(m_ActualAcquisitionBW);
                complete.SetAcquisitionPoints(m_ActualAcquisitionPoints);
                complete.SetActualAcquisitionTime(m_ActualAcquisitionTime);
            }

            NewDataEventArgs newData = outputs as NewDataEventArgs;
            if (newData != null)
            {
                // While temperature compensation is disabled, the power path has already put its
                // data in the event, so the detector buffers are not copied over it.
                if (PimAlignmentAlgorithm.DisableTemperatureCompensation == false)
                {
                    SetOutputBuffers(newData);
                }
                newData.SetNumberOfBuckets(m_ActualAcquisitionPoints);
                newData.SetADCOverRange(m_AdcOverRanged);
            }
        }

        /// <summary>
        /// Copies each detector segment into the output arrays in the requested format. For
        /// DataFormatArray, Data* gets doubles and Data*Float is null. For DataFormatFloatArray it
        /// is the other way round. Empty or null segments clear both. DataMarshallingArray writes
        /// into client buffers instead and clears all six arrays in the event.
        /// </summary>
        private void SetOutputBuffers(PhysicsResultEventArgs outputs)
        {
            switch(m_Inputs.DataFormat)
            {
                case DataFormat.DataFormatArray :
                case DataFormat.DataFormatFloatArray :
                    // The same steps repeat for detectors 2 and 3 below, each with its own segment
                    // and output arrays.
                    if (m_Detector1DecimatedData != null
                        && m_Detector1DecimatedData.Length > 0)
                    {
                        if (m_Inputs.DataFormat == DataFormat.DataFormatArray)
                        {
                            // The cached array is reused when the length matches. Subscribers that
                            // keep the array will therefore see it overwritten on the next run.
                            if (m_Detector1OutputData == null ||
                                m_Detector1OutputData.Length != m_Detector1DecimatedData.Length)
                            {
                                m_Detector1OutputData = new double[m_Detector1DecimatedData.Length];
                            }

                            m_Detector1DecimatedData.CopyTo(m_Detector1OutputData, 0, 0, m_Detector1DecimatedData.Length);
                            if (outputs is NewDataEventArgs)
                            {
                                (outputs as NewDataEventArgs).SetData1(m_Detector1OutputData);
                                (outputs as NewDataEventArgs).SetData1Float(null);
                            }
                        }
                        else
                        {
                            if (m_Detector1OutputDataFloat == null ||
                                m_Detector1OutputDataFloat.Length != m_Detector1DecimatedData.Length)
                            {
                                m_Detector1OutputDataFloat = new float[m_Detector1DecimatedData.Length];
                            }

                            // The segment's data starts at InnerLowerBound in its backing array,
                            // so reads add that offset.
                            int offset = m_Detector1DecimatedData.InnerLowerBound;
                            double[] detector1DecimatedData = m_Detector1DecimatedData.InnerArray();
                            for (int i = 0; i < m_Detector1DecimatedData.Length; ++i)
                            {
                                m_Detector1OutputDataFloat[i] = (float)detector1DecimatedData[i + offset];
                            }

                            if (outputs is NewDataEventArgs)
                            {
                                (outputs as NewDataEventArgs).SetData1(null);
                                (outputs as NewDataEventArgs).SetData1Float(m_Detector1OutputDataFloat);
                            }
                        }
                    }
                    else
                    {
                        if (outputs is NewDataEventArgs)
                        {
                            (outputs as NewDataEventArgs).SetData1(null);
                            (outputs as NewDataEventArgs).SetData1Float(null);
                        }
                    }

                    if (m_Detector2DecimatedData != null
                        && m_Detector2DecimatedData.Length > 0)
                    {
                        if (m_Inputs.DataFormat == DataFormat.DataFormatArray)
                        {
                            if (m_Detector2OutputData == null ||
                                m_Detector2OutputData.Length != m_Detector2DecimatedData.Length)
                            {
                                m_Detector2OutputData = new double[m_Detector2DecimatedData.Length];
                            }

                            m_Detector2DecimatedData.CopyTo(m_Detector2OutputData, 0, 0, m_Detector2DecimatedData.Length);
                            if (outputs is NewDataEventArgs)
                            {
                                (outputs as NewDataEventArgs).SetData2(m_Detector2OutputData);
                                (outputs as NewDataEventArgs).SetData2Float(null);
                            }
                        }
                        else
                        {
                            if (m_Detector2OutputDataFloat == null ||
                                m_Detector2OutputDataFloat.Length != m_Detector2DecimatedData.Length)
                            {
                                m_Detector2OutputDataFloat = new float[m_Detector2DecimatedData.Length];
                            }

                            int offset = m_Detector2DecimatedData.InnerLowerBound;
                            double[] detector2DecimatedData = m_Detector2DecimatedData.InnerArray();
                            for (int i = 0; i < m_Detector2DecimatedData.Length; ++i)
                            {
                                m_Detector2OutputDataFloat[i] = (float)detector2DecimatedData[i + offset];
                            }

                            if (outputs is NewDataEventArgs)
                            {
                                (outputs as NewDataEventArgs).SetData2Float(m_Detector2OutputDataFloat);
                                (outputs as NewDataEventArgs).SetData2(null);
                            }
                        }
                    }
                    else
                    {
                        if (outputs is NewDataEventArgs)
                        {
                            (outputs as NewDataEventArgs).SetData2(null);
                            (outputs as NewDataEventArgs).SetData2Float(null);
                        }
                    }

                    if (m_Detector3DecimatedData != null
                        && m_Detector3DecimatedData.Length > 0)
                    {
                        if (m_Inputs.DataFormat == DataFormat.DataFormatArray)
                        {
                            if (m_Detector3OutputData == null ||
                                m_Detector3OutputData.Length != m_Detector3DecimatedData.Length)
                            {
                                m_Detector3OutputData = new double[m_Detector3DecimatedData.Length];
                            }

                            m_Detector3DecimatedData.CopyTo(m_Detector3OutputData, 0, 0, m_Detector3DecimatedData.Length);
                            if (outputs is NewDataEventArgs)
                            {
                                (outputs as NewDataEventArgs).SetData3(m_Detector3OutputData);
                                (outputs as NewDataEventArgs).SetData3Float(null);
                            }
                        }
                        else
                        {
                            if (m_Detector3OutputDataFloat == null ||
                                m_Detector3OutputDataFloat.Length != m_Detector3DecimatedData.Length)
                            {
                                m_Detector3OutputDataFloat = new float[m_Detector3DecimatedData.Length];
                            }

                            int offset = m_Detector3DecimatedData.InnerLowerBound;
                            double[] detector3DecimatedData = m_Detector3DecimatedData.InnerArray();
                            for (int i = 0; i < m_Detector3DecimatedData.Length; ++i)
                            {
                                m_Detector3OutputDataFloat[i] = (float)detector3DecimatedData[i + offset];
                            }

                            if (outputs is NewDataEventArgs)
                            {
                                (outputs as NewDataEventArgs).SetData3Float(m_Detector3OutputDataFloat);
                                (outputs as NewDataEventArgs).SetData3(null);
                            }
                        }
                    }
                    else
                    {
                       if (outputs is NewDataEventArgs)
                        {
                            (outputs as NewDataEventArgs).SetData3(null);
                            (outputs as NewDataEventArgs).SetData3Float(null);
                        }
                    }
                    break;
                // Each detector's data goes only to the client buffers registered for that
                // detector's number, 1 to 3.
                case DataFormat.DataMarshallingArray :
                    FillInClientBuffers(m_Detector1DecimatedData, 1);
                    FillInClientBuffers(m_Detector2DecimatedData, 2);
                    FillInClientBuffers(m_Detector3DecimatedData, 3);

                    if (outputs is NewDataEventArgs)
                    {
                        (outputs as NewDataEventArgs).SetData1(null);
                        (outputs as NewDataEventArgs).SetData2(null);
                        (outputs as NewDataEventArgs).SetData3(null);                                              
                        (outputs as NewDataEventArgs).SetData1Float(null);                        
                        (outputs as NewDataEventArgs).SetData2Float(null);                        
                        (outputs as NewDataEventArgs).SetData3Float(null);                        
                    }
                break;
            }
        }

        /// <summary>
        /// Copies one detector segment into every client-side buffer whose Detector matches,
        /// starting at index 0 of each. It returns early for an empty segment or a pending abort.
        /// Exceptions are logged and not passed on, so one bad buffer does not fail the run.
        /// </summary>
        private void FillInClientBuffers(ArraySegmentEx<double> sourceBuffer, int detector)
        {
            try
            {
                if (sourceBuffer == null || sourceBuffer.Length == 0)
                {
                    return;
                }
                if (m_currentAbortHandler.abortRequested())
                {
                    return;
                }
                for (int i = 0; i < m_Inputs.DataMarshallingObject.ClientBuffers.Count; i++)
                {
                    ClientSideBuffer clientSideBuffer = m_Inputs.DataMarshallingObject.GetBuffer(i) as ClientSideBuffer;

                    // Must check to make sure that this buffer is supposed to get updated from
                    // this detector!
                    if (clientSideBuffer != null
                        && clientSideBuffer.Detector == detector)
                    {
                        int destinationArrayIndex = 0;
                        UpdateClientSideBuffer(
                            sourceBuffer.InnerArray(),
                            sourceBuffer.InnerLowerBound,
                            clientSideBuffer.ClientBuffer,
                            destinationArrayIndex,
                            sourceBuffer.Length);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.MSG_TYPE_EXCEPTION_CAUGHT, null,
                                                  e);
            }
        }

        /// <summary>
        /// Resolves the requested bandwidth, time and points into an achievable sample rate,
        /// decimation, sample count and channel filter. When temperature compensation is disabled,
        /// it uses a fixed recipe. Otherwise it fits the request against the receiver's limits. A
        /// false result means the request could not be met as asked; the settings are still filled
        /// with clamped values.
        /// </summary>
        public bool ComputeResolvedParameters(PowerAcquisitionParameters parameters,
                                                out HADS.SigAcq.PowAcqResolvedSettings resolvedSettings,
                                                IPimReceiver receiver)
        {
            bool computationAccuracyMet = true;

            // Fixed recipe: the filter bandwidth is four times the request and the sample rate is
            // 1.25 times that, with decimation 1 and one sample per point. Example: 1 MHz
            // requested gives 4 MHz and a sample rate of 5 MHz.
            if (PimAlignmentAlgorithm.DisableTemperatureCompensation == true)
            {
                HADS.SigAcq.FilterShapeSelect filterShapeSelect = HADS.SigAcq.FilterShapeSelect.Unknown;
                computationAccuracyMet = true;
                Physics.RBWType resultBWG;
                double resultBW;
                double resultT;
                resultBWG = parameters.FilterShape;
                double requestedBW = parameters.AcquisitionBW;
                double BW;
                double sampleRate;
                double alpha = 0.5;
                double requestedT = parameters.AcquisitionTime;

                BW = requestedBW * 4;
                sampleRate = BW * 1.25;
                resultBW = BW;
                resultT = requestedT;
                // This writes the field, not the out parameter. The out parameter's point count
                // and sample count are then copied from that field.
                m_ResolvedSettings.AcquisitionPoints = parameters.AcquisitionPoints;

                string errorMessage = "";

                // Only the filter shape depends on the RBW type here. For CISPR and unlisted types
                // an error is logged and Gauss top is used.
                switch (resultBWG)
                {
                    case Agilent.Physics.RBWType.GaussNoOverlap:
                        filterShapeSelect = HADS.SigAcq.FilterShapeSelect.GaussTopEdge;
                        break;
                    case Agilent.Physics.RBWType.CISPR:
                        errorMessage = "PreviewAcquisition - substituting GaussTop for Custom";
                        insertError(ReportEnumType.MSG_TYPE_EXCEPTION_CAUGHT, "PowerAcquisitionnAlgorithm.Execute() - " + errorMessage);
                        filterShapeSelect = HADS.SigAcq.FilterShapeSelect.GaussTopEdge;
                        break;
                    case Agilent.Physics.RBWType.GaussOverlap:
                        filterShapeSelect = HADS.SigAcq.FilterShapeSelect.Unknown;
                        break;
                    default:
                        filterShapeSelect = HADS.SigAcq.FilterShapeSelect.GaussTopEdge;
                        errorMessage = "PreviewAcquisition - Unsupported RBWType " + resultBWG.ToString()
                                        + "RBW=" + BW.ToString();
                        insertError(ReportEnumType.MSG_TYPE_EXCEPTION_CAUGHT, "PowerAcquisitionnAlgorithm.Execute() - "
                                    + errorMessage);
                        break;
                }

                // The channel filter bandwidth is the requested value, while the acquisition
                // bandwidth reported is four times it.
                resolvedSettings.AcquisitionBW = resultBW;
                resolvedSettings.AcquisitionTime = resultT;
                resolvedSettings.AcquisitionPoints = m_ResolvedSettings.AcquisitionPoints;
                resolvedSettings.SampleRate = sampleRate;
                resolvedSettings.ChanFilterShape = filterShapeSelect;
                resolvedSettings.ChanFilterBW = requestedBW;
                resolvedSettings.ChanFilterAlpha = alpha;
                resolvedSettings.Samples = m_ResolvedSettings.AcquisitionPoints;
                resolvedSettings.Decimation = 1;
            }
            else
            {

                // Device-limited path. narrowestT is the base rate: segmentPoints divided by the
                // acquisition time. The decimation is how many base-rate steps make up the sample
                // rate. Example: 101 points over 1 ms give 100 slots and a base rate of 100 kHz.
                // With a maximum sample rate of 50 MHz, maxDecimation is 500, maxSampleRateByBW is
                // 50 MHz and the widest bandwidth is 50 / 1.25 = 40 MHz.
                computationAccuracyMet = true;
                // We've asked for bw
                double requestedBW = parameters.AcquisitionBW;

                // and acquisition time
                int pts = parameters.AcquisitionPoints;
                // For a trace of points N, there are really N-1 time slots.  e.g--1 us seperation would be 10us/10
                // Need to make room for 1 extra point
                int segmentPoints = pts > 1 ? pts - 1 : 1;

                // Max sample rate
                double maxSampleRate = receiver.MaxSampleRate;	// This seems to be the absolute max sample rate
                // Headroom factors: the sample rate must be 1.25 times the bandwidth for root
                // filters (used for GaussOverlap) and 4 times for Gauss-top filters.
                double rootT = 1.25; // 125% used for root or quad filters (250@200MHz Span)
                double cic = 4.0; // 400% used for the CIC filter

                // BW of the narrowest filter available
                double narrowestSampleRate = receiver.MaxIFBw(parameters.FilterShape);

                // Now, given that we need to capture segmentPoints, calculate T.
                double narrowestT = segmentPoints / parameters.AcquisitionTime;

                // Now, determine how many narrowestT's fit into max sample rate
                int maxDecimation = (int)Math.Floor(maxSampleRate / narrowestT);

                // max sample rate based on working BW
                double maxSampleRateByBW = maxDecimation * narrowestT;

                // now that we have the minimum bucket count, we know our max BW, which is defined by
                // the max bucket count. Now, calculate the BW of the widest filter we can get at this bw.

                double maxBWForSignalCharacteristics = maxSampleRateByBW / rootT;

                HADS.SigAcq.FilterShapeSelect filterShapeSelect = HADS.SigAcq.FilterShapeSelect.Unknown;

                double sampleRate;
                double alpha = 0.5;

                // Now determine what filter is appropriate
                double requestedT;
                double resultBW;

                // Three failure cases come first, in order. A request wider than the receiver's
                // widest IF bandwidth falls back to the maximum rate with decimation 1. A request
                // wider than the rate limit is clamped to that limit. Zero decimation (the base
                // rate is above the maximum rate) falls back as in the first case.
                if (requestedBW > narrowestSampleRate)
                {// Check if requested BW is still greater than the narrowest filter available
                    // requested BW is simply not possible
                    computationAccuracyMet = false;
                    sampleRate = maxSampleRate;
                    resultBW = narrowestSampleRate;
                    maxDecimation = 1;
                }
                else if (requestedBW > maxBWForSignalCharacteristics)
                {//Check if the requested BW fits within what we have
                    // the requested BW does not fit, so limit it to the widest BW available at the max decimated rate
                    computationAccuracyMet = false;
                    // The rate stays at the decimated maximum, and the reported bandwidth is the
                    // widest that rate supports.
                    filterShapeSelect = HADS.SigAcq.FilterShapeSelect.Unknown;

                    sampleRate = maxSampleRateByBW;

                    resultBW = maxBWForSignalCharacteristics;
                }
                else if (maxDecimation <= 0)
                {// Check if we've decimated completely
                    // falls below decimation -> error
                    computationAccuracyMet = false;
                    sampleRate = maxSampleRate;
                    resultBW = narrowestSampleRate;
                    maxDecimation = 1;
                }
                else
                {
                    // decimation is valid
                    double boost; // Factor to boost to make up for dropping off the sides of the filters

                    // Figure out what bandwidth is needed
                    switch (parameters.FilterShape)
                    {
                        case Physics.RBWType.GaussNoOverlap:
                        case Physics.RBWType.CISPR:
                            filterShapeSelect = HADS.SigAcq.FilterShapeSelect.GaussTopEdge;
                            boost = cic;
                            break;

                        case Physics.RBWType.GaussOverlap:
                            filterShapeSelect = HADS.SigAcq.FilterShapeSelect.Unknown;
                            boost = rootT;
                            break;

                        default:
                            filterShapeSelect = HADS.SigAcq.FilterShapeSelect.GaussTopEdge;
                            boost = cic;
                            break;
                    }

                    // The sample rate this filter would need. Example: 1 MHz with a Gauss top
                    // filter needs 4 MHz.
                    double boostedBW = requestedBW * boost;


                    // GaussNoOverlap is still accepted when the boosted rate is too high but the
                    // request is below 0.387 of the maximum decimated rate. Example: 15 MHz
                    // against 50 MHz gives 60 MHz boosted, but 15 / 0.387 = 38.8 MHz fits, so the
                    // Gauss filter runs at 50 MHz.
                    if (parameters.FilterShape == Physics.RBWType.GaussNoOverlap
                        && boostedBW > maxSampleRateByBW
                        && requestedBW / 0.387 < maxSampleRateByBW)
                    {
                        computationAccuracyMet = true;
                        sampleRate = maxSampleRateByBW;
                        resultBW = requestedBW;
                        maxDecimation = maxDecimation;
                    }
                    else if (boostedBW > maxSampleRateByBW)
                    {
                        computationAccuracyMet = true;

                        // Now that we know the boost factor, determine how much to attenuate by, if at all
                        filterShapeSelect = HADS.SigAcq.FilterShapeSelect.RootRaisedCosineAlpha35;
                        sampleRate = maxSampleRateByBW;
                        resultBW = requestedBW;
                        maxDecimation = maxDecimation;
                        // Otherwise a root-raised-cosine filter is used at the maximum decimated
                        // rate, with alpha shrinking as the request approaches the rate. Example:
                        // 20 MHz against 50 MHz gives alpha = 1 - 0.4 = 0.6.
                        double attenuation = requestedBW / maxSampleRateByBW; // convert to a [0,1] range
                        alpha = 1 - attenuation;	// find the amount to "negbw"
                    }
                    else
                    {
                        // No special cases, we can just calculate it

                        resultBW = requestedBW;
                        // The smallest decimation whose rate covers the boosted bandwidth.
                        // Example: 1 MHz × 4 / 100 kHz = 40, so the rate is 4 MHz.
                        maxDecimation = (int)Math.Ceiling(((resultBW * boost / narrowestT)));	// number of maxdecim widths to span the requested BW

                        if (maxDecimation < 1)
                        {
                            maxDecimation = 1;
                        }

                        sampleRate = maxDecimation * narrowestT;
                        computationAccuracyMet = true;
                    }
                }

                // Achieved time from the decimation and rate. In the example, 40 × 100 / 4 MHz = 1
                // ms, which matches the request.
                requestedT = maxDecimation * segmentPoints / sampleRate;

                // Raw I/Q samples captured. In the example, 40 × 101 = 4040 samples, and each
                // bucket then reduces 40 of them.
                int dataAmount = maxDecimation * pts;
                resolvedSettings.AcquisitionBW = resultBW;
                resolvedSettings.AcquisitionTime = requestedT;
                resolvedSettings.AcquisitionPoints = pts;
                resolvedSettings.SampleRate = sampleRate;
                resolvedSettings.Samples = dataAmount;
                resolvedSettings.Decimation = maxDecimation;
                resolvedSettings.ChanFilterShape = filterShapeSelect;
                resolvedSettings.ChanFilterBW = resultBW;
                resolvedSettings.ChanFilterAlpha = alpha;
            }
            return computationAccuracyMet;
        }
        #region processing waitForTriggerEvents
        /// <summary>
        /// Handler added by AddEventHandlers. It passes the receiver's waiting-for-trigger state to
        /// the status reporter, if there is one.
        /// </summary>
        private void OnWaitingForTrigger(object sender, object args)
        {
           if (m_StatusReporter != null)
            {
                WaitForTriggerEventArgs waitArgs = args as WaitForTriggerEventArgs;

                m_StatusReporter.SetWaitingForTrigger(waitArgs.WaitForTriggerState);
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// Registers a completion handler under the instance monitor. A handler that is already
        /// present keeps its first Guid. Passing 200 entries logs a critical trace but the handler
        /// is still added.
        /// </summary>
        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }
            if (m_CompleteEventsHashtable.ContainsKey(handler) == false)
            {
                m_CompleteEventsHashtable.Add(handler, guid);
                if (m_CompleteEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes by delegate only; the Guid argument is ignored. A missing handler or table is
        /// not an error.
        /// </summary>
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
        /// Invokes each registered completion handler whose Guid matches the current inputs, or
        /// every handler when EventFilterLevel is None. An empty request ID is filled with
        /// CurrentRequestID first. Handlers whose target is a remoting proxy are called
        /// asynchronously, and local ones are called inline while the lock is held.
        /// </summary>
        public void FireComplete(object sender, object args)
        {
            if (m_CompleteEventsHashtable == null)
            {
                return;
            }
            Monitor.Enter(this);
            PhysicsResultEventArgs result = args as PhysicsResultEventArgs;
            if (result != null)
            {
                if (result.RequestID == Guid.Empty)
                {
                    result.SetRequestID(CurrentRequestID);
                }
            }
            // Keys are copied first so that a handler can be removed from the table inside the
            // loop without breaking the enumeration.
            IEnumerator enumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();
            ArrayList handlers = new ArrayList();
            while (enumerator.MoveNext())
            {
                handlers.Add(enumerator.Current);
            }
            enumerator = handlers.GetEnumerator();
            while (enumerator.MoveNext())
            {
                CompleteEventHandler handlerDelegate = null;
                try
                {
                    handlerDelegate = (CompleteEventHandler)enumerator.Current;
                    Guid currentGuid = (Guid)m_CompleteEventsHashtable[handlerDelegate];
                    if (EventFilterLevel == EventFilterLevel.None || currentGuid == m_Inputs.Guid)
                    {
                        if (RemotingServices.IsTransparentProxy(handlerDelegate.Target))
                        {
                            handlerDelegate.BeginInvoke(this, args, CompleteCallback, null);
                        }
                        else
                        {
                            handlerDelegate(this, args);
                        }
                    }
                }
                catch (Exception exception)
                {
                    PhysicsTrace.TraceException("PowerAcquisitionAlgorithm.FireComplete()", exception);
                    // Only a SocketException, or a failure before the delegate was cast, removes
                    // the handler. Other handler exceptions are traced and the handler stays
                    // registered.
                    if ((handlerDelegate == null) || (exception is SocketException))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(handlerDelegate);
                    }
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends an asynchronous completion call so that errors from the remote handler surface
        /// here. A socket error removes the handler, under the same monitor that the add and fire
        /// methods use.
        /// </summary>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler handlerDelegate = null;
            try
            {
                AsyncResult asynchResult = (AsyncResult)result;
                handlerDelegate = (CompleteEventHandler)asynchResult.AsyncDelegate;
                handlerDelegate.EndInvoke(asynchResult);
            }
            catch (Exception exception)
            {
                PhysicsTrace.TraceException("PowerAcquisitionAlgorithm.CompleteCallback()", exception);
                if ((handlerDelegate == null) || (exception is SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    lock (this)
                    {
                        m_CompleteEventsHashtable.Remove(handlerDelegate);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a new-data handler the same way as AddCompleteEventHandler, with its own table
        /// and the same 200-entry warning.
        /// </summary>
        public void AddNewDataEventHandler(NewDataEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_NewDataEventsHashtable == null)
            {
                m_NewDataEventsHashtable = new Hashtable();
            }
            if (m_NewDataEventsHashtable.ContainsKey(handler) == false)
            {
                m_NewDataEventsHashtable.Add(handler, guid);
                if (m_NewDataEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.AddNewDataEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }
            Monitor.Exit(this);
        }

        public void RemoveNewDataEventHandler(NewDataEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_NewDataEventsHashtable != null)
            {
                m_NewDataEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Same dispatch as FireComplete, over the new-data table, with NewDataCallback ending the
        /// asynchronous calls. The private FireNewData() reaches it only when the event has
        /// buckets.
        /// </summary>
        public void FireNewData(object sender, object args)
        {
            if (m_NewDataEventsHashtable == null)
            {
                return;
            }
            Monitor.Enter(this);
            PhysicsResultEventArgs result = args as PhysicsResultEventArgs;
            if (result != null)
            {
                if (result.RequestID == Guid.Empty)
                {
                    result.SetRequestID(CurrentRequestID);
                }
            }
            IEnumerator enumerator = m_NewDataEventsHashtable.Keys.GetEnumerator();
            ArrayList handlers = new ArrayList();
            while (enumerator.MoveNext())
            {
                handlers.Add(enumerator.Current);
            }
            enumerator = handlers.GetEnumerator();
            while (enumerator.MoveNext())
            {
                NewDataEventHandler handlerDelegate = null;
                try
                {
                    handlerDelegate = (NewDataEventHandler)enumerator.Current;
                    Guid currentGuid = (Guid)m_NewDataEventsHashtable[handlerDelegate];
                    if (EventFilterLevel == EventFilterLevel.None ||
                        currentGuid == m_Inputs.Guid)
                    {
                        if (RemotingServices.IsTransparentProxy(handlerDelegate.Target))
                        {
                            handlerDelegate.BeginInvoke(this, args, NewDataCallback, null);
                        }
                        else
                        {
                            handlerDelegate(this, args);
                        }
                    }
                }
                catch (Exception exception)
                {
                    PhysicsTrace.TraceException("PowerAcquisitionAlgorithm.FireNewData()",
                                                exception);
                    if ((handlerDelegate == null) || (exception is SocketException))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical,
                                           "PowerAcquisitionAlgorithm.FireNewData() - Client disconnected, removing from hashtable");
                        m_NewDataEventsHashtable.Remove(handlerDelegate);
                    }
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends an asynchronous new-data call. On a socket error it drops the handler from the
        /// new-data table under the instance lock.
        /// </summary>
        public void NewDataCallback(IAsyncResult result)
        {
            NewDataEventHandler handlerDelegate = null;
            try
            {
                AsyncResult asynchResult = (AsyncResult)result;
                handlerDelegate = (NewDataEventHandler)asynchResult.AsyncDelegate;
                handlerDelegate.EndInvoke(asynchResult);
            }
            catch (Exception exception)
            {
                PhysicsTrace.TraceException("PowerAcquisitionAlgorithm.NewDataCallback()", exception);
                if ((handlerDelegate == null) || (exception is SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.NewDataCallback() - Client disconnected, removing from hashtable");
                    lock (this)
                    {
                        m_NewDataEventsHashtable.Remove(handlerDelegate);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a plain EventHandler for trigger notifications, keyed by delegate with a Guid
        /// value.
        /// </summary>
        public void AddTriggerEventHandler(System.EventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_TriggerEventsHashtable == null)
            {
                m_TriggerEventsHashtable = new Hashtable();
            }
            if (m_TriggerEventsHashtable.ContainsKey(handler) == false)
            {
                m_TriggerEventsHashtable.Add(handler, guid);
                if (m_TriggerEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.AddTriggerEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }
            Monitor.Exit(this);
        }

        public void RemoveTriggerEventHandler(System.EventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_TriggerEventsHashtable != null)
            {
                m_TriggerEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Raised by the receiver through m_FireTriggerDelegate once SyncWithInputs has connected
        /// the delegates. It uses the same Guid filtering, snapshot and remoting rules as
        /// FireComplete.
        /// </summary>
        public void FireTrigger(object sender, System.EventArgs args)
        {
            if (m_TriggerEventsHashtable == null)
            {
                return;
            }
            Monitor.Enter(this);
            PhysicsResultEventArgs result = args as PhysicsResultEventArgs;
            if (result != null)
            {
                if (result.RequestID == Guid.Empty)
                {
                    result.SetRequestID(CurrentRequestID);
                }
            }
            IEnumerator enumerator = m_TriggerEventsHashtable.Keys.GetEnumerator();
            ArrayList handlers = new ArrayList();
            while (enumerator.MoveNext())
            {
                handlers.Add(enumerator.Current);
            }
            enumerator = handlers.GetEnumerator();
            while (enumerator.MoveNext())
            {
                EventHandler handlerDelegate = null;
                try
                {
                    handlerDelegate = (EventHandler)enumerator.Current;
                    Guid currentGuid = (Guid)m_TriggerEventsHashtable[handlerDelegate];
                    if (EventFilterLevel == EventFilterLevel.None || currentGuid == m_Inputs.Guid)
                    {
                        if (RemotingServices.IsTransparentProxy(handlerDelegate.Target))
                        {
                            handlerDelegate.BeginInvoke(this, args, TriggerCallback, null);
                        }
                        else
                        {
                            handlerDelegate(this, args);
                        }
                    }
                }
                catch (Exception exception)
                {
                    PhysicsTrace.TraceException("PowerAcquisitionAlgorithm.FireTrigger()", exception);
                    if ((handlerDelegate == null) || (exception is SocketException))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.FireTrigger() - Client disconnected, removing from hashtable");
                        m_TriggerEventsHashtable.Remove(handlerDelegate);
                    }
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends an asynchronous trigger notification. Socket failures remove the handler from the
        /// trigger table.
        /// </summary>
        public void TriggerCallback(IAsyncResult result)
        {
            EventHandler handlerDelegate = null;
            try
            {
                AsyncResult asynchResult = (AsyncResult)result;
                handlerDelegate = (EventHandler)asynchResult.AsyncDelegate;
                handlerDelegate.EndInvoke(asynchResult);
            }
            catch (Exception exception)
            {
                PhysicsTrace.TraceException("PowerAcquisitionAlgorithm.TriggerCallback()", exception);
                if ((handlerDelegate == null) || (exception is SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.TriggerCallback() - Client disconnected, removing from hashtable");
                    lock (this)
                    {
                        m_TriggerEventsHashtable.Remove(handlerDelegate);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a wait-for-trigger handler. AddEventHandlers uses this for the algorithm's own
        /// status handler.
        /// </summary>
        public void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            if (m_WaitForTriggerEventsHashtable == null)
            {
                m_WaitForTriggerEventsHashtable = new Hashtable();
            }
            if (m_WaitForTriggerEventsHashtable.ContainsKey(handler) == false)
            {
                m_WaitForTriggerEventsHashtable.Add(handler, guid);
                if (m_WaitForTriggerEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.AddWaitForTriggerEventHandler() - Number of event handlers > 200, memory problems possible");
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
        /// Raised by the receiver through m_FireWaitForTriggerDelegate while it waits for a
        /// trigger. It reaches OnWaitingForTrigger and any external subscribers, following the same
        /// rules as FireComplete.
        /// </summary>
        public void FireWaitForTrigger(object sender, object args)
        {
            if (m_WaitForTriggerEventsHashtable == null)
            {
                return;
            }
            Monitor.Enter(this);
            PhysicsResultEventArgs result = args as PhysicsResultEventArgs;
            if (result != null)
            {
                if (result.RequestID == Guid.Empty)
                {
                    result.SetRequestID(CurrentRequestID);
                }
            }
            IEnumerator enumerator = m_WaitForTriggerEventsHashtable.Keys.GetEnumerator();
            ArrayList handlers = new ArrayList();
            while (enumerator.MoveNext())
            {
                handlers.Add(enumerator.Current);
            }
            enumerator = handlers.GetEnumerator();
            while (enumerator.MoveNext())
            {
                WaitForTriggerEventHandler handlerDelegate = null;
                try
                {
                    handlerDelegate = (WaitForTriggerEventHandler)enumerator.Current;
                    Guid currentGuid = (Guid)m_WaitForTriggerEventsHashtable[handlerDelegate];
                    if (EventFilterLevel == EventFilterLevel.None || currentGuid == m_Inputs.Guid)
                    {
                        if (RemotingServices.IsTransparentProxy(handlerDelegate.Target))
                        {
                            handlerDelegate.BeginInvoke(this, args, WaitForTriggerCallback, null);
                        }
                        else
                        {
                            handlerDelegate(this, args);
                        }
                    }
                }
                catch (Exception exception)
                {
                    PhysicsTrace.TraceException("PowerAcquisitionAlgorithm.FireWaitForTrigger()", exception);
                    if ((handlerDelegate == null) || (exception is SocketException))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.FireWaitForTrigger() - Client disconnected, removing from hashtable");
                        m_WaitForTriggerEventsHashtable.Remove(handlerDelegate);
                    }
                }
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Ends an asynchronous wait-for-trigger call. A socket failure drops the handler from the
        /// wait-for-trigger table.
        /// </summary>
        public void WaitForTriggerCallback(IAsyncResult result)
        {
            WaitForTriggerEventHandler handlerDelegate = null;
            try
            {
                AsyncResult asynchResult = (AsyncResult)result;
                handlerDelegate = (WaitForTriggerEventHandler)asynchResult.AsyncDelegate;
                handlerDelegate.EndInvoke(asynchResult);
            }
            catch (Exception exception)
            {
                PhysicsTrace.TraceException("PowerAcquisitionAlgorithm.WaitForTriggerCallback()",exception);
                if ((handlerDelegate == null) || (exception is SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PowerAcquisitionAlgorithm.WaitForTriggerCallback() - Client disconnected, removing from hashtable");
                    lock (this)
                    {
                        m_WaitForTriggerEventsHashtable.Remove(handlerDelegate);
                    }
                }
            }
        }

        /// <summary>
        /// Phase bits that are ORed into m_AlgorithmStatus as the run proceeds. Execute resets the
        /// value to Execute at the start of every run.
        /// </summary>
        [Flags]
        enum PowerAcquisitionStatus
        {
            Idle = 0
       , Execute = 0x01
        , PrepareRoles = 0x02
        , CheckResourceAvailability = 0x04
        , SyncWithInputs = 0x08
        , DoSweepWithoutError = 0x10
        , DoSweepSegmentAcquisition = 0x20
        }

    }
}
