using System;
using System.Collections;
using Agilent.SAPhysics;
using System.Runtime.Remoting;
using Agilent.Physics;
using Agilent.Physics.Logging;
using System.Threading;
using System.Xml.Serialization;
using Agilent.SAPhysics.DSPSignal;
using Agilent.SAPhysics.ExternalAmpCorSetup;
using System.Net.Sockets;
using Agilent.ObtPhysics;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using Agilent.ObtPhysics.Mpa;

namespace Agilent.SAPhysics.PowerRanging
{
    /// <summary>
    /// One instance serves every request from its builder. m_Outputs holds the last Execute result,
    /// and FireComplete sends it to the registered handlers.
    /// </summary>
    public class PowerRangingAlgorithm : PhysicsAlgorithm, IPowerRangingEventsAlgorithm
    {
        #region Private Members
        private PowerRangingParameters m_Inputs;
        private CompleteEventArgs m_Outputs;
        private Agilent.ObtPhysics.IPimDiagAccess m_Mpa;
        private ExternalAmpCorManager m_AmpCorMgr = null;
        private Hashtable m_CompleteEventsHashtable = null;
        #endregion Private Members

        #region Constructor
        public PowerRangingAlgorithm(PhysicsServer server) : base(server)
        {
            // Null when there is no MPA. SetOutputs then treats every acquisition as not using it.
            m_Mpa = (Agilent.ObtPhysics.IPimDiagAccess)HADS.HardwareFactory.Instance.HardwareManager.Mpa;

            m_AmpCorMgr = ExternalAmpCorManager.Instance;
        }
        #endregion Constructor

        #region Override Methods
        /// <summary>
        /// Perform the setup of the power ranging hardware based upon the parameters received.
        /// </summary>
        /// <param name="parameters">Power ranging parameters.</param>
        public override void Execute(IPhysicsParameters parameters)
        {
            // A null or wrong parameter type, or a parameter array shorter than NumAcquisitions,
            // throws inside SetOutputs. It ends here with a single failed placeholder acquisition.
            try
            {
                PowerRangingParameters inputs = parameters as PowerRangingParameters;
                m_Inputs = inputs;

                m_Outputs = SetOutputs(inputs);
            }
            catch (Exception crashException)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Critical, null, crashException);
                m_Outputs = GenerateNoCrashData(1);
            }
            finally
            {
                // Runs on both paths, so m_Outputs always carries the error information gathered
                // during this call.
                m_Outputs.setInformation(this.RetrieveErrorInfo());
            }
        }

        /// <summary>
        /// Perform the setup of the power ranging hardware based upon the parameters received.
        /// </summary>
        /// <param name="parameters">Power ranging parameters.</param>
        protected override EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
        {
            // Same work as Execute, but the results are returned to the caller rather than kept
            // for FireComplete.
            CompleteEventArgs results;

            try
            {
                PowerRangingParameters inputs = parameters as PowerRangingParameters;                
                results = SetOutputs(inputs);
                results.setInformation(this.RetrieveErrorInfo());
            }
            catch (Exception crashException)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Critical, null, crashException);
                results = GenerateNoCrashData(1);
                results.setInformation(this.RetrieveErrorInfo());
            }

            return results;
        }


        /// <summary>
        /// Every parameter array except SignalInput and ExternalLossData is indexed by acquisition
        /// and must hold at least NumAcquisitions elements.
        /// </summary>
        private CompleteEventArgs SetOutputs(PowerRangingParameters parameters)
        {
            // Initial creation of return values and objects;
            CompleteEventArgs results = new CompleteEventArgs();
            int numAcquisitions = parameters.NumAcquisitions;
            IFrontEndSetup[] frontEndResults = new IFrontEndSetup[numAcquisitions];
            IPimReceiver hwReceiver = HADS.HardwareFactory.Instance.HardwareManager.GetReceiver();
            double[] danlVals = new double[numAcquisitions];
            bool[] success = new bool[numAcquisitions];
            bool mpaOpen = (m_Mpa != null) && (m_Mpa.IsOpen);
            bool usingMpa = false;
            // Acquisitions at index numLossData or beyond get no external loss.
            int numLossData = parameters.ExternalLossData != null ? parameters.ExternalLossData.Length : 0;

            for (int acqLoop = 0; acqLoop < numAcquisitions; acqLoop++)
            {
                SignalInput sigInput = SignalInput.RF;

                if (parameters.SignalInput != null)
                {
                    sigInput = parameters.SignalInput[acqLoop];
                }

                // check if input is millimeter and MPA is present
                // for these paths, we will also get data points with MPA present
                usingMpa = mpaOpen && sigInput == SignalInput.Millimeter;                
                double extLoss;

                // Optimize matches every automatic alias of AutoMode, and Manual matches
                // ManualMode.
                switch (parameters.RangingMode[acqLoop])
                {
                    case PowerRangingMode.Optimize:
                        {
                            frontEndResults[acqLoop] = new ModularFrontEndSetup();
                            success[acqLoop] = SetFrontEndSetup(hwReceiver, (ModularFrontEndSetup)frontEndResults[acqLoop], parameters, acqLoop, 
                                (acqLoop < numLossData), sigInput, usingMpa, out extLoss);
                        }
                        break;

                    case PowerRangingMode.Manual:
                        {
                            frontEndResults[acqLoop] = new ManualFrontEndSetup();
                            success[acqLoop] = SetFrontEndSetup(hwReceiver, (ManualFrontEndSetup)frontEndResults[acqLoop], parameters, acqLoop, 
                                (acqLoop < numLossData), sigInput, usingMpa);
                         extLoss = 0;
                        }
                        break;

                    // Reached only by a value outside the enum, such as one cast from an integer.
                    // The acquisition is still filled as Manual so Result has no null entry, but
                    // it is reported as failed.
                    default:
                        {
                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.Error, "PowerRangingAlgorithm", "Unsupported mode");
                            frontEndResults[acqLoop] = new ManualFrontEndSetup();
                            SetFrontEndSetup(hwReceiver, (ManualFrontEndSetup)frontEndResults[acqLoop], parameters, acqLoop, (acqLoop < numLossData), sigInput, usingMpa);
                            success[acqLoop] = false;
                            extLoss = 0;
                        }
                        break;
                }

                // The MPA noise floor is taken at InputPower, the requested peak power before any
                // external loss. The receiver's noise floor is taken at NominalPower.
                if (usingMpa)
                {
                    danlVals[acqLoop] = ((IMpa)m_Mpa).GetDanl(parameters.CenterFrequency[acqLoop], frontEndResults[acqLoop].InputPower);
                }
                else
                {
                    danlVals[acqLoop] = hwReceiver.GetDanlValue(parameters.CenterFrequency[acqLoop], frontEndResults[acqLoop].NominalPower, sigInput);
                }
            }

            // Need to set the peak levels to those found in the filter table
            if (usingMpa)
            {
                // The portions of the hadsfilt that the Mpa specifies are too limited.
                // It will cause a failure if the soft front ui tries to use full mmw hardware power.
                // By setting these values explicitly, we avoid that and when the SA get results it can select
                // the right path.
                results.SetMaxPeakPower(45);
                results.SetMinPeakPower(-50);
            }
            else
            {
                // Reached when the last acquisition does not use the MPA, since usingMpa keeps
                // that acquisition's value after the loop. The limits come from the first
                // acquisition's input, which is RF when SignalInput is null.
                double powerLow, powerHigh;
                SignalInput sigInput = SignalInput.RF;
                if (parameters.SignalInput != null)
                {
                    sigInput = parameters.SignalInput[0];
                }
                hwReceiver.GetPeakPowerLimits(sigInput, usingMpa, out powerLow, out powerHigh);
                results.SetMaxPeakPower(powerHigh);
                results.SetMinPeakPower(powerLow);
            }
            // Every result reports a 1 dB peak power step.
            results.SetPeakPowerStep(1);

            results.SetResult(frontEndResults);
            results.SetSuccess(success);
            results.SetNoiseFloor(danlVals);
            return results;
        }

        /// <summary>
        /// Fills an automatic setup and returns false when the requested peak power, less the
        /// external loss, exceeds the receiver's upper limit. extLoss is ExternalAtten plus each
        /// amplitude correction table's offset at the center frequency.
        /// </summary>
        private bool SetFrontEndSetup(IPimReceiver pimReceiver, ModularFrontEndSetup frontEndSetup, PowerRangingParameters parameters, int index, bool addExternalLoss, SignalInput sigInput, bool useMpa, out double extLoss)
        {
            double centerFreq = parameters.CenterFrequency[index];
            frontEndSetup.SetFrequency(centerFreq);       
            frontEndSetup.SetInputPower(parameters.PeakPower[index]);
            frontEndSetup.SetMixerLevelOffset(parameters.MixerLevelOffset[index]);
            frontEndSetup.SetPeakToAveragePowerRatio(parameters.PeakToAveragePowerRatio[index]);
            frontEndSetup.SetRangingMode(parameters.RangingMode[index]);
            frontEndSetup.SetMaxFrequency(1.0E+11);
            frontEndSetup.SetMinFrequency(0);

            extLoss = 0;
            if (addExternalLoss)
            {
                extLoss = parameters.ExternalLossData[index].ExternalAtten;
                frontEndSetup.SetExternalAtten(extLoss);
                string[] extAmpCorIds = parameters.ExternalLossData[index].ExtAmpCorIDs;
                if (extAmpCorIds != null)
                {
                    // Copied so the setup does not share the caller's array.
                    string[] extAmpCorIDsCopy = new string[extAmpCorIds.Length];
                    Array.Copy(extAmpCorIds, extAmpCorIDsCopy, extAmpCorIDsCopy.Length);

                    frontEndSetup.SetExtAmpCorIDs(extAmpCorIDsCopy);
                    for (int i = 0; i < extAmpCorIDsCopy.Length; i++)
                    {
                        try
                        {                            
                            // An ID the manager cannot resolve, or whose table throws, adds
                            // nothing. The remaining IDs still count.
                            var ampCorTable = m_AmpCorMgr.GetAmpCorDataByID(extAmpCorIDsCopy[i]);
                            extLoss += ampCorTable.GetTableOffset(centerFreq);                                                        
                        }
                        catch (Exception)
                        {
                            // If it fails, just don't add that amp cor table.
                            // This means that IDs do nothing for external loss when not using QDAR.
                        }
                    }
                }
            }

            double tmpPeakPowerLimitHigh;
            double tmpPeakPowerLimitLow;
            pimReceiver.GetPeakPowerLimits(sigInput, useMpa, out tmpPeakPowerLimitLow, out tmpPeakPowerLimitHigh);

 	        // Example: PeakPower 20 dBm, extLoss 10 dB and an upper limit of 5 dBm give powerToSet
 	        // 10. That is capped to 5, so NominalPower is 15 and the call returns false. Only the
 	        // upper limit is applied.
 	        double powerToSet = parameters.PeakPower[index] - extLoss;
 	        bool retval = true;
 	        
 	        // Written as a negated <= so that a NaN peak power is also capped and reported as
 	        // failed.
 	        if (!(powerToSet <= tmpPeakPowerLimitHigh))
 	        {
 	            powerToSet = tmpPeakPowerLimitHigh;
 	            retval = false;
 	        }
 	        
 	        frontEndSetup.SetNominalMixerLevelOffset(parameters.MixerLevelOffset[index]);
 	        frontEndSetup.SetNominalPower(powerToSet + extLoss);
            return retval;
        }

        /// <summary>
        /// A Manual setup takes the requested peak power as its nominal power unchanged and always
        /// returns true.
        /// </summary>
        private bool SetFrontEndSetup(IPimReceiver pimReceiver, ManualFrontEndSetup frontEndSetup, PowerRangingParameters parameters, int index, bool addExternalLoss, SignalInput sigInput, bool useMpa)
        {
            frontEndSetup.SetFrequency(parameters.CenterFrequency[index]);
            frontEndSetup.SetInputPower(parameters.PeakPower[index]);
            frontEndSetup.SetMixerLevelOffset(parameters.MixerLevelOffset[index]);
            frontEndSetup.SetRangingMode(parameters.RangingMode[index]);
            frontEndSetup.SetMaxFrequency(1.0E+11);
            frontEndSetup.SetMinFrequency(0);

            frontEndSetup.SetNominalMixerLevelOffset(parameters.MixerLevelOffset[index]);
            frontEndSetup.SetNominalPower(parameters.PeakPower[index]);
            frontEndSetup.SetFrontEndGain(parameters.FrontEndGain[index]);

            double tmpPeakPowerLimitHigh;
            double tmpPeakPowerLimitLow;
            pimReceiver.GetPeakPowerLimits(sigInput, useMpa, out tmpPeakPowerLimitLow, out tmpPeakPowerLimitHigh);
            return true;
        }  
        #endregion Override Methods

        #region interface methods
        public override void FireComplete()
        {
            // Sends the results of the last Execute, which stay in m_Outputs until the next one.
            FireComplete(this, m_Outputs);
        }

        #region FireCompleteSupport
        /// <summary>
        /// Method to generate no crash data for data points that have suffered
        /// software crash so that the process could continue with the remaining
        /// valid data points.
        /// </summary>
        /// <param name="numAcquisitions">
        /// Number of data points in the range
        /// </param>
        /// <returns>
        /// A data block with all the abscissa arrays assigned valid values
        /// whereas the ordinate arrays assigned invalid values (NaN).
        /// </returns>
        private CompleteEventArgs GenerateNoCrashData(int numAcquisitions)
        {
            // Initial creation of return values and objects;
            CompleteEventArgs results = new CompleteEventArgs();
            // Execute and LockedPreviewSettings always ask for one entry, whatever NumAcquisitions
            // was. Every entry is marked failed and gets a fixed Manual setup at -10 dBm with a
            // 1e9 frequency. It also gets the same fixed peak power limits as the MPA path.
            IFrontEndSetup[] frontEndResults = new IFrontEndSetup[numAcquisitions];
            double[] danlVals = new double[numAcquisitions];
            bool[] success = new bool[numAcquisitions];

            for (int acqLoop = 0; acqLoop < numAcquisitions; acqLoop++)
            {
                ManualFrontEndSetup obtHardwareSetup = new ManualFrontEndSetup();

                frontEndResults[acqLoop] = new ManualFrontEndSetup();

                obtHardwareSetup.SetFrequency(1e9);
                obtHardwareSetup.SetInputPower(-10);
                obtHardwareSetup.SetMixerLevelOffset(0);
                obtHardwareSetup.SetRangingMode(PowerRangingMode.Manual);
                obtHardwareSetup.SetMaxFrequency(1.0E+11);
                obtHardwareSetup.SetMinFrequency(0);

                obtHardwareSetup.SetNominalMixerLevelOffset(0);
                obtHardwareSetup.SetNominalPower(-10);
                frontEndResults[acqLoop] = obtHardwareSetup;

                //Fixed DANL value for no crash data
                danlVals[acqLoop] = -100;
                success[acqLoop] = false;
            }


            results.SetMaxPeakPower(45);
            results.SetMinPeakPower(-50);
            results.SetPeakPowerStep(1);
            results.SetResult(frontEndResults);
            results.SetSuccess(success);
            results.SetNoiseFloor(danlVals);

            return results;
        }


        #endregion


        #region IPowerRangingEventsAlgorithm Members

        /// <summary>
        /// This method adds a CompleteEvent handler to the hashtable
        /// with the handler as the key
        /// </summary>
        /// <param name="handler">The handler to add</param>
        /// <param name="guid">The request ID stored with the handler</param>
        public void AddCompleteEventHandler(
            CompleteEventHandler handler, System.Guid guid)
        {
            // Keyed by handler, so adding a handler that is already present keeps its first GUID.
            // Past 200 entries a trace warns, but the handler is still added.
            Monitor.Enter(this);

            if (null == m_CompleteEventsHashtable)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }

            if (m_CompleteEventsHashtable.ContainsKey(handler) == false)
            {
                m_CompleteEventsHashtable.Add(handler, guid);

                if (m_CompleteEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical,
                      "PowerRangingAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// This method removes a CompleteEvent handler from the hashtable
        /// </summary>
        /// <param name="handler">The handler to remove</param>
        /// <param name="guid">This parameter is ignored.</param>
        public void RemoveCompleteEventHandler(
            CompleteEventHandler handler, System.Guid guid)
        {
            Monitor.Enter(this);
            if (m_CompleteEventsHashtable != null)
            {
                // The GUID is not compared, so the handler is removed whatever request it was
                // added for.
                m_CompleteEventsHashtable.Remove(handler);
            }
            Monitor.Exit(this);
            return;
        }

        /// <summary>
        /// Declared new, so a call through a base-class reference does not reach this method.
        /// </summary>
        public new void FireComplete(object sender, object args)
        {
            if (null == m_CompleteEventsHashtable)
            {
                return;
            }

            Monitor.Enter(this);

            // Filling in an empty request ID here changes the args object that every handler
            // receives.
            PhysicsResultEventArgs physArgs = args as PhysicsResultEventArgs;

            // If the request ID doesn't make sense, set it to be the current ID.
            if (null != physArgs)
            {
                Guid guid = physArgs.RequestID;

                if (guid == Guid.Empty)
                {
                    physArgs.SetRequestID(CurrentRequestID);
                }
            }

            IEnumerator enumerator;
            enumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();

            // This needs to be sent out on a separate thread so that the algorithm
            // doesn't have to wait for the plugins to finish processing, and to
            // trap any errors that crop up while communicating with the
            // plugin.

            // First get a local list of the objects since the getenumerator
            // will throw an exception if the collection is modified during
            // enumeration.
            ArrayList handlerArray = new ArrayList();
            while (enumerator.MoveNext())
            {
                handlerArray.Add(enumerator.Current);
            }
            enumerator = handlerArray.GetEnumerator();

            while (enumerator.MoveNext())
            {
                CompleteEventHandler tmpCompleteEventhandler = null;
                try
                {
                    tmpCompleteEventhandler = (CompleteEventHandler)enumerator.Current;
                    Guid guid = (Guid)m_CompleteEventsHashtable[tmpCompleteEventhandler];

                    // With filtering on, a handler gets the event only if it was registered with
                    // the GUID of the last inputs.
                    if ((EventFilterLevel.None != EventFilterLevel) &&
                        (guid != m_Inputs.Guid))
                    {
                        continue;
                    }

                    // If the event handler is a remote object, do an asynchronous
                    // BeginInvoke.
                    if (RemotingServices.IsTransparentProxy(
                        tmpCompleteEventhandler.Target))
                    {
                        // Remote clients are called asynchronously so a slow client does not hold
                        // the lock. CompleteCallback finishes the call.
                        tmpCompleteEventhandler.BeginInvoke(this, args,
                            new AsyncCallback(CompleteCallback), null);
                    }
                    else
                    {
                        // Local handlers run synchronously while the lock is held, and their
                        // exceptions land in the catch below.
                        tmpCompleteEventhandler.Invoke(this, args);
                    }
                }
                catch (Exception e)
                {
                    PhysicsTrace.TraceException(
                        "PowerRangingAlgorithm.FireComplete()", e);

                    // A handler whose call failed with a SocketException is dropped, while other
                    // failures keep it registered. Removing it does not disturb the loop, which
                    // walks the copied list.
                    if (null == tmpCompleteEventhandler ||
                        e is SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical,
                            "PowerRangingAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(
                            tmpCompleteEventhandler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Handle some cleanup after calling the completed handler one at
        /// a time. This method is called after the completed event is invoked.
        /// </summary>
        /// <param name="result"></param>
        public void CompleteCallback(System.IAsyncResult result)
        {
            CompleteEventHandler completeEventHandler = null;
            try
            {
                // Get the delegate that caused the event to be invoked
                // and close the pipe to the delegate.
                AsyncResult asyncResult = (AsyncResult)result;
                completeEventHandler =
                    (CompleteEventHandler)asyncResult.AsyncDelegate;
                // EndInvoke rethrows any exception the remote handler raised, so failures of
                // asynchronous calls surface here.
                completeEventHandler.EndInvoke(asyncResult);
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException(
                    "PowerRangingAlgorithm.CompleteCallback()", e);

                // If the handler that invoked this callback can't be found,
                // then it was probably removed the from the list during the
                // processing of the complete event. ie the client caused
                // a remoting exception on the complete event and the handler
                // was removed from the list. Now we can't find the handler
                // any more but it doesn't matter since we need to exit
                // this routine.
                if (null == completeEventHandler ||
                    e is SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical,
                        "PowerRangingAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    // lock(this) takes the same monitor as the Monitor.Enter(this) calls in the
                    // other handler methods.
                    lock (this)
                    {
                        m_CompleteEventsHashtable.Remove(completeEventHandler);
                    }
                }
            }
        }
        #endregion


        #endregion
    }
}
