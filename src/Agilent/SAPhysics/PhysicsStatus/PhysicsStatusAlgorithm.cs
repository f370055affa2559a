/*
 * Collects a snapshot of hardware status from a StatusReporter and pushes it to subscribed clients
 * through five event channels: complete, connection, hardware status, measurement and physics
 * debug. Reporter events and the server's new-request event arrive at the handler methods. When
 * their channel has subscribers, these handlers read the reporter under m_GetOutputsLock into a
 * fresh event-args object and pass it to the matching Fire method. Each channel keeps a lazily
 * created Hashtable from subscriber delegate to Guid, guarded by locking on this instance. Fire
 * methods filter subscribers by that Guid unless the filter level is getAll, call local
 * subscribers directly and remote proxies asynchronously, and drop subscribers that fail with a
 * socket error. Execute stores the request parameters, whose Guid drives that filter, and caches
 * the complete snapshot that the parameterless FireComplete sends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Agilent.Physics;
using Agilent.Physics.Logging;
using HADS;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Agilent.ObtPhysics;
using System.Runtime.Remoting;
using Agilent.SAPhysics.Alignment;
using Guid = System.Guid;

namespace Agilent.SAPhysics.PhysicsStatus
{
    /// <summary>
    /// Physics algorithm that collects hardware status and fires status events to registered clients.
    /// </summary>
    public class PhysicsStatusAlgorithm : PhysicsAlgorithm, IPhysicsStatusEventsAlgorithm3
    {
        #region Constructor(s)

        /// <summary>
        /// Physics algorithm constructor.
        /// </summary>
        /// <param name="server">Physics server reference.</param>
        /// <param name="statusReporter">The status reporter storing hardware information.</param>
        public PhysicsStatusAlgorithm(PhysicsServer server, Agilent.ObtPhysics.StatusReporter statusReporter)
            : base(server)
        {
            // The reporter is the source of nearly every status value read by GetOutputs and the
            // four reporter event handlers; temperatures and construction data are the exceptions.
            m_StatusReporter = statusReporter;

            //
            // Subscribe for StatusReporter events.

            PhysicsRequestFactory factory = new PhysicsRequestFactory(m_server);

            // Built once here so LockedPreviewSettings can preview it later. The cast throws if
            // the factory returns another request type, while a null result is tolerated by the
            // null check in LockedPreviewSettings.
            m_CurrentSystemTemperatureAlignment = (AlignmentRequest)factory.ConstructAlignment("CurrentSystemTemperature");
            
            // Each handler delegate is attached to the reporter and also kept in a field, so the
            // exact instance that was subscribed stays reachable from this object.
            m_StatusReporter.OnStatusUpdate += m_CompleteStatusEventHandler = new EventHandler(this.StatusUpdateHandler);
            m_StatusReporter.OnConnectionEvent += m_ConnectionStatusEventHandler = new EventHandler(this.ConnectionEventHandler);
            m_StatusReporter.OnHardwareStatusEvent += m_HardwareStatusEventHandler = new EventHandler(this.HardwareStatusEventHandler);
            m_StatusReporter.OnMeasurementEvent += m_MeasurementStatusEventHandler = new EventHandler(MeasurementEventHandler);
            // With getAll, every Fire method delivers to every subscriber whatever Guid it
            // registered with. Any other level restricts delivery to subscribers whose Guid equals
            // the Guid of the parameters stored by Execute.
            EventFilterLevel = Agilent.Physics.EventFilterLevel.getAll;
            // Every new request on the server reaches PhysicsDebugEventHandler, which forwards it
            // only when debug subscribers exist.
            server.NewRequest += m_PhysicsDebugEventHandler = new PhysicsServer.NewRequestEventHandler(PhysicsDebugEventHandler);

            //setup the sync lock
            m_GetOutputsLock = new object();
        }

        #endregion

        #region Public Abstract Methods

        /// <summary>
        /// Takes a fresh status snapshot and returns it as the preview result, then lets the
        /// current-system-temperature alignment preview its own settings. The snapshot is taken
        /// before that alignment preview runs, so it reflects the state prior to it.
        /// </summary>
        protected override EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
        {
            CompleteEventArgs args = GetOutputs();
            if (m_CurrentSystemTemperatureAlignment != null)
            {
                m_CurrentSystemTemperatureAlignment.PreviewSettings();
            }

            return args;
        }

        /// <summary>
        /// Stores the request parameters and collects the current status outputs.
        /// </summary>
        /// <param name="parameters">Request parameters.</param>
        public override void Execute(IPhysicsParameters parameters)
        {
            try
            {
                // The as cast leaves m_Inputs null when the parameters are not
                // PhysicsStatusParameters. The Fire methods read m_Inputs.Guid only when the
                // filter level is not getAll.
                m_Inputs = parameters as PhysicsStatusParameters;
                // An empty outputs object is assigned before GetOutputs runs. If GetOutputs
                // throws, the finally block still has a non-null object to attach error
                // information to, and the later FireComplete sends that empty object.
                m_Outputs = new CompleteEventArgs();

                m_Outputs = GetOutputs();
            }
            catch (Exception ex)
            {
                // Exception cannot be rethrown since error handling
                // will not work in GUI
                // Therefore we only add a note to the error log and a 
                // trace to explain the problem, if the exception is 
                // not caused by explicit calls to RethrowException()
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.DONOTRETHROW, null, ex);
            }
            finally
            {
                // Error information gathered during this execution, including what the catch block
                // logged, is attached to whichever outputs object is current at this point.
                m_Outputs.setInformation(RetrieveErrorInfo());
                // The flag is cleared after every execution, whether or not status collection
                // succeeded.
                ForceSyncWithHW = false;
            }
        }

        /// <summary>
        /// Physics algorithm will fire this method when complete status is available.
        /// </summary>
        public override void FireComplete()
        {
            // Sends the snapshot cached by the most recent Execute. Before any Execute has run,
            // m_Outputs is still null.
            FireComplete(this, m_Outputs);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Collects the current status into a complete event outputs object.
        /// </summary>
        /// <returns>Outputs object.</returns>
        public CompleteEventArgs GetOutputs()
        {
            // m_GetOutputsLock serialises this snapshot with those built by the connection,
            // hardware status and measurement handlers, so only one such set of reporter reads
            // runs at a time. It is a separate object from the lock on this that guards the
            // subscriber tables, so snapshot collection and firing do not block each other.
            Monitor.Enter(m_GetOutputsLock);
            // Created outside the try so the same object can be returned after the lock is
            // released.
            CompleteEventArgs args = new CompleteEventArgs();
            try
            {
                // Temperatures are sampled through the hardware manager rather than the reporter.
                // See GetTimeTemperatureStamp for the fallback used when no sensor data exist.
                args.SetTimeTemperature(GetTimeTemperatureStamp());
                args.SetLOUnLock(m_StatusReporter.GetLOUnlock());
                // Construction errors and construction time come from process-wide singletons, not
                // from the reporter.
                args.SetConstructionErrors(HadsErrorBuilder.Instance.ConstructionErrors);
                args.SetConstructionTime(Agilent.Physics.SAHardwareControlFactory.ConstructionTime);
                args.SetAligning(m_StatusReporter.GetAligning());
                args.SetCurrentAlignment(m_StatusReporter.GetCurrentAlignment());
                args.SetExtFrequencyReferenceValid(m_StatusReporter.GetExtFreqRefValid());
                args.SetExternalFrequencyReferenceDetected(m_StatusReporter.GetExternalFrequencyRefereceSourceDetection());
                args.SetSelectedFrequencyReferenceSource(m_StatusReporter.GetSelectedTimebaseState());
                args.SetFrequencyReferenceStatus(m_StatusReporter.GetFreqRefLockStatus());
                args.SetReferenceOsc1000MHzStatus(m_StatusReporter.Get100MHzFreqRefLockStatus());
                args.SetSecondLO4800MHzStatus(m_StatusReporter.Get4800MHzSecondLOLockStatus());
                args.SetAdcOverload(m_StatusReporter.GetAdcOverload());
                args.SetWaitingForTrigger(m_StatusReporter.GetWaitingForTrigger());
                args.SetSourceWaitingForTrigger(m_StatusReporter.GetSourceWaitingForTrigger());
                args.SetSNSConnected(m_StatusReporter.GetSNSConnected());
                args.SetProbeConnected(m_StatusReporter.GetProbeConnected());
                args.SetProbeConnectionChanged(m_StatusReporter.GetProbeConnectionChange());
                args.SetBBIQInputOverload(m_StatusReporter.GetBBIQInputOverload());
                args.SetBBIQ100MHzDcmPllUnlock(m_StatusReporter.GetBBIQ100MHzDcmPllUnlock());
                args.SetBBIQFeldsparLvdsPllUnlock(m_StatusReporter.GetBBIQFeldsparLvdsPllUnlock());
                args.SetBBIQFpgaPllUnlock(m_StatusReporter.GetBBIQFpgaPllUnlock());
                args.SetCRFSourceFreqUnlock(m_StatusReporter.GetCRFSourceFreqUnlock());
                args.SetCRFSourceALCUnlevelled(m_StatusReporter.GetCRFSourceALCUnlevelled());
                args.SetRFPreselInputOverload(m_StatusReporter.GetRFPreselOverload());
                args.SetRFPreselRF2SwitchError(m_StatusReporter.GetRFPreselRF2SwitchError());
                args.SetRFPreselBypassSwitchError(m_StatusReporter.GetRFPreselBypassSwitchError());
                args.SetCRFSourceDACOverload(m_StatusReporter.GetCRFSourceDACOverload());
                args.SetSourceInControlStream(m_StatusReporter.GetSourceInControlStream());
                args.SetUSBDeviceConnected(m_StatusReporter.GetUSBDeviceConnected());
                args.SetExtMixLostLOPower(m_StatusReporter.GetExtMixLostLOPower());
                // From here on, each setter copies one reporter value; the order of these calls
                // carries no meaning beyond all of them being read under the same lock.
                args.SetTimebaseDacValue(m_StatusReporter.GetTimebaseDacValue());
                // Adjustments is not used since we have no API to report backwards the adjustments.
                var adjustmentParameterArray = new ArrayList();

                // The adjustments are always reported as an empty object array.
                args.SetCurrentAdjustments(adjustmentParameterArray.ToArray());
            }
            finally
            {
                // Released in finally, so an exception from any reporter call leaves the lock free
                // and propagates to the caller. Execute catches it; StatusUpdateHandler and
                // LockedPreviewSettings do not.
                Monitor.Exit(m_GetOutputsLock);
            }
            return args;
        }

       
        /// <summary>
        /// Status event handler.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="args">Outputs object for fire cycle.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1#", Justification = "By Design")]
        public void StatusUpdateHandler(object sender, EventArgs args)
        {
            // Skips the whole hardware read when nobody has subscribed to complete events. The
            // null and count checks are made without taking the lock on this.
            if (m_CompleteEventsHashtable != null && m_CompleteEventsHashtable.Count > 0)
            {
                // Get latest outputs for complete event.
                var outputs = GetOutputs();

                // Fires the fresh snapshot directly instead of m_Outputs. Subscribers therefore
                // see current state, while the snapshot cached by Execute stays unchanged.
                FireComplete(this, outputs);
            }
        }

        /// <summary>
        /// Connection event handler.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="args">Connection Event object for fire cycle.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1#", Justification = "By Design")]
        public void ConnectionEventHandler(object sender, EventArgs args)
        {
            // Same subscriber check as StatusUpdateHandler, made against the connection table.
            if (m_ConnectionEventsHashtable != null && m_ConnectionEventsHashtable.Count > 0)
            {
                // Get latest outputs for connection event.
                Monitor.Enter(m_GetOutputsLock);
                // Reads six connection-related values rather than a full snapshot. External-mixer
                // USB and hardware-discovery states appear only here, not in the complete
                // snapshot.
                ConnectionEventArgs args1 = new ConnectionEventArgs();
                try
                {
                    args1.SetSNSConnected(m_StatusReporter.GetSNSConnected());
                    args1.SetProbeConnected(m_StatusReporter.GetProbeConnected());
                    args1.SetProbeConnectionChanged(m_StatusReporter.GetProbeConnectionChange());
                    args1.SetExternalMixerUSBConnected(m_StatusReporter.GetExternalMixerUSBConnected());
                    args1.SetUSBDeviceConnected(m_StatusReporter.GetUSBDeviceConnected());
                    args1.SetDiscoveringHardware(m_StatusReporter.GetDiscoveringHardware());
                }
                finally
                {
                    // The lock is released before FireConnection, so subscribers that run
                    // synchronously do not hold up snapshot collection on other threads.
                    Monitor.Exit(m_GetOutputsLock);
                }

                // Firing takes the lock on this inside FireConnection, so at this point only the
                // subscriber lock is involved.
                FireConnection(this, args1);
            }
        }

        /// <summary>
        /// HardwareStatus event handler.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="args">HardwareStatusEventArgs object for fire cycle.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1#", Justification = "By Design")]
        public void HardwareStatusEventHandler(object sender, EventArgs args)
        {
            // Same subscriber check as the other handlers, made against the hardware status table.
            if (m_HardwareStatusEventsHashtable != null && m_HardwareStatusEventsHashtable.Count > 0)
            {
                // Get latest outputs for hardware status event.
                Monitor.Enter(m_GetOutputsLock);
                // Carries the LO, reference, overload and source flags also found in GetOutputs,
                // plus an over-temperature list that the complete snapshot lacks.
                HardwareStatusEventArgs args1 = new HardwareStatusEventArgs();
                try
                {
                    args1.SetLOUnLock(m_StatusReporter.GetLOUnlock());
                    args1.SetExtFrequencyReferenceValid(m_StatusReporter.GetExtFreqRefValid());
                    args1.SetExternalFrequencyReferenceDetected(m_StatusReporter.GetExternalFrequencyRefereceSourceDetection());
                    args1.SetSelectedFrequencyReferenceSource(m_StatusReporter.GetSelectedTimebaseState());
                    args1.SetFrequencyReferenceStatus(m_StatusReporter.GetFreqRefLockStatus());
                    args1.SetReferenceOsc1000MHzStatus(m_StatusReporter.Get100MHzFreqRefLockStatus());
                    args1.SetSecondLO4800MHzStatus(m_StatusReporter.Get4800MHzSecondLOLockStatus());
                    args1.SetAdcOverload(m_StatusReporter.GetAdcOverload());
                    args1.SetBBIQInputOverload(m_StatusReporter.GetBBIQInputOverload());
                    args1.SetBBIQ100MHzDcmPllUnlock(m_StatusReporter.GetBBIQ100MHzDcmPllUnlock());
                    args1.SetBBIQFeldsparLvdsPllUnlock(m_StatusReporter.GetBBIQFeldsparLvdsPllUnlock());
                    args1.SetBBIQFpgaPllUnlock(m_StatusReporter.GetBBIQFpgaPllUnlock());
                    args1.SetCRFSourceFreqUnlock(m_StatusReporter.GetCRFSourceFreqUnlock());
                    args1.SetCRFSourceALCUnlevelled(m_StatusReporter.GetCRFSourceALCUnlevelled());
                    args1.SetRFPreselInputOverload(m_StatusReporter.GetRFPreselOverload());
                    args1.SetRFPreselRF2SwitchError(m_StatusReporter.GetRFPreselRF2SwitchError());
                    args1.SetRFPreselBypassSwitchError(m_StatusReporter.GetRFPreselBypassSwitchError());
                    args1.SetCRFSourceDACOverload(m_StatusReporter.GetCRFSourceDACOverload());
                    args1.SetExtMixLostLOPower(m_StatusReporter.GetExtMixLostLOPower());
                    // The reporter exposes a single over-temperature flag. The list is therefore
                    // empty when no over-temperature is detected and otherwise holds exactly one
                    // fixed module name.
                    List<string> tempOverList = new List<string>();
                    if (m_StatusReporter.GetTemperatureOverDetected())
                    {
                        tempOverList.Add("M9420A Module");
                    }                    
                    args1.SetHardwareOverTemp(tempOverList);
                }
                finally
                {
                    Monitor.Exit(m_GetOutputsLock);
                }
                // Fired after the snapshot lock is released, as in ConnectionEventHandler.
                FireHardwareStatus(this, args1);
            }
        }

        /// <summary>
        /// Measurement event handler.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="args">MeasurementEventArgs object for fire cycle.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1#", Justification = "By Design")]
        public void MeasurementEventHandler(object sender, EventArgs args)
        {
            // Same subscriber check, made against the measurement table.
            if (m_MeasurementEventsHashtable != null && m_MeasurementEventsHashtable.Count > 0)
            {
                // Get latest outputs for measurement event.
                Monitor.Enter(m_GetOutputsLock);
                // Contains only the alignment, trigger and source-stream states, all read together
                // under the snapshot lock.
                MeasurementEventArgs args1 = new MeasurementEventArgs();
                try
                {
                    args1.SetAligning(m_StatusReporter.GetAligning());
                    args1.SetCurrentAlignment(m_StatusReporter.GetCurrentAlignment());
                    args1.SetWaitingForTrigger(m_StatusReporter.GetWaitingForTrigger());
                    args1.SetSourceWaitingForTrigger(m_StatusReporter.GetSourceWaitingForTrigger());
                    args1.SetSourceInControlStream(m_StatusReporter.GetSourceInControlStream());
                }
                finally
                {
                    // Released before FireMeasurement for the same reason as in
                    // ConnectionEventHandler.
                    Monitor.Exit(m_GetOutputsLock);
                }

                FireMeasurement(this, args1);
            }
        }

        /// <summary>
        /// PhysicsDebug event handler.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="args">PhysicsDebug Event object for fire cycle.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1#", Justification = "By Design")]
        public void PhysicsDebugEventHandler(object sender, NewRequestEventArgs args)
        {
            // Works from the server's NewRequestEventArgs rather than reporter state, so this
            // handler takes no snapshot lock.
            if (m_PhysicsDebugEventsHashtable != null && m_PhysicsDebugEventsHashtable.Count > 0)
            {
                DebugInfoEventArgs debugInfoArgs = new DebugInfoEventArgs();
                // Subscribers receive a clone of the request parameters, not the object the server
                // is processing. The clone is cast with as, so it becomes null if it does not
                // implement IPhysicsParameters2.
                debugInfoArgs.SetCurrentParameters((args.Parameters as ICloneable).Clone() as IPhysicsParameters2);
                // The request name is resolved by the server from the algorithm recorded in the
                // parameters.
                debugInfoArgs.SetCurrentRequestName(m_server.GetRequestName(args.Parameters.Algorithm));

                // The debug args go out through FirePhysicsDebug, which applies the same Guid
                // filter as the other channels.
                FirePhysicsDebug(this, debugInfoArgs);
            }
        }

        /// <summary>
        /// Measure time and Temperature in a system.
        /// </summary>
        /// <returns>Time and temperature sampled from every sensor.</returns>
        private TimeTemperatureStamp GetTimeTemperatureStamp()
        {
            // A fresh stamp and fresh lists are built on every call, so no sensor data carry over
            // between snapshots.
            var stamp = new TimeTemperatureStamp();
            var temp = new List<double>();
            var thermometers = new List<string>();
            try
            {
                // DateTime.Now gives local time, taken just before the receiver sensors and then
                // the source sensors are read.
                stamp.Time = DateTime.Now;

                // Append data from sensors.
                UpdateThermometersAndTemperatures(HardwareFactory.Instance.HardwareManager.GetReceiver() as Agilent.ObtPhysics.IPimDiagAccess, ref thermometers, ref temp);
                // Source sensors are appended after the receiver's, so receiver entries come first
                // in the final arrays. Hardware that is missing or does not implement
                // IPimDiagAccess reaches the helper as null and contributes nothing.
                UpdateThermometersAndTemperatures(HardwareFactory.Instance.HardwareManager.GetSource() as Agilent.ObtPhysics.IPimDiagAccess, ref thermometers, ref temp);

                // Setup data
                stamp.Thermometers = thermometers.ToArray();
                // Thermometers and Temperature are parallel: entry i of one names the sensor whose
                // reading is entry i of the other. For example, a receiver with sensors A and B
                // and a source with sensor C give Thermometers {A, B, C} and Temperature {tA, tB,
                // tC}.
                stamp.Temperature = temp.ToArray();
            }
            catch (Exception ex)
            {
                // The exception is traced and swallowed, so GetOutputs still gets a stamp. If the
                // failure happened before the two assignments above, the partial lists are not
                // copied into the stamp.
                PhysicsTrace.TraceException(this.ToString() + ".GetTimeTemperatureStamp()", ex);
            }

            // Underlying classes may return zero length sensor data.
            if (stamp.Temperature == null || stamp.Temperature.Length < 1)
            {
                // Ensures Temperature holds at least one element. With no sensors, or after a
                // failure before assignment, it becomes the single value -10 while Thermometers is
                // left as it was. When no sensors were found, the two arrays then have lengths 0
                // and 1.
                stamp.Temperature = new double[] { -10 };
            }

            return stamp;
        }

        /// <summary>
        /// Update the specified thermometers list and temperature list from a hardware object
        /// If the hardware object is null we do nothing.
        /// </summary>
        /// <param name="diagAccessObject">Digagnostic access object, may be null</param>
        /// <param name="thermometerList">List of thermometers that is updated and appended to</param>
        /// <param name="tempValueList">List of temperature values</param>
        private void UpdateThermometersAndTemperatures(IPimDiagAccess diagAccessObject,
                                                            ref List<string> thermometerList,
                                                            ref List<double> tempValueList)
        {
            // A null object leaves both lists unchanged, which is how absent hardware is skipped.
            if (diagAccessObject != null)
            {
                // The thermometer names are fetched once and reused for both lists, which keeps
                // names and values aligned index by index.
                var thermometersAddedNow = diagAccessObject.GetListOfThermometers();

                // Add at the end.
                thermometerList.AddRange(thermometersAddedNow);

                // Add temperature value for each thermometer.
                foreach (var t in thermometersAddedNow)
                {
                    // One shadow reading is taken per name, in the same order the names were
                    // appended, so each value lands at the same index as its name.
                    tempValueList.Add(diagAccessObject.GetTemperatorSensorShadowValue(t));
                }
            }
        }
        #endregion

        #region private variables

        /// <summary>
        /// Set once in the constructor; every snapshot and handler reads status from it.
        /// </summary>
        private StatusReporter m_StatusReporter;
        /// <summary>
        /// Null only if the factory returned null, which LockedPreviewSettings checks before
        /// previewing.
        /// </summary>
        private AlignmentRequest m_CurrentSystemTemperatureAlignment;

        /// <summary>
        /// The four reporter handler delegates exactly as they were attached in the constructor.
        /// </summary>
        EventHandler m_CompleteStatusEventHandler;
        EventHandler m_ConnectionStatusEventHandler;
        EventHandler m_HardwareStatusEventHandler;
        EventHandler m_MeasurementStatusEventHandler;

        /// <summary>
        /// The delegate attached to the server's NewRequest event.
        /// </summary>
        PhysicsServer.NewRequestEventHandler m_PhysicsDebugEventHandler;

        #endregion

        #region variables

        /// <summary>
        /// Set by Execute. Its Guid selects which subscribers receive events when EventFilterLevel
        /// is not getAll.
        /// </summary>
        private PhysicsStatusParameters m_Inputs;
        /// <summary>
        /// The complete snapshot from the last Execute, sent by the parameterless FireComplete.
        /// </summary>
        private CompleteEventArgs m_Outputs;

        /// <summary>
        /// Serialises reads of the reporter by GetOutputs and the connection, hardware status and
        /// measurement handlers.
        /// </summary>
        private object m_GetOutputsLock;
        #endregion

        #region Event Handler Maps

        /// <summary>
        /// Maps each complete-event subscriber delegate to the Guid it registered with. It is null
        /// until the first Add. Writes happen under the lock on this, but the handlers and the Fire
        /// methods test it for null without that lock.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;
        /// <summary>
        /// Connection subscribers to Guid; same rules as the complete table.
        /// </summary>
        private Hashtable m_ConnectionEventsHashtable;
        /// <summary>
        /// Hardware status subscribers to Guid; same rules as the complete table.
        /// </summary>
        private Hashtable m_HardwareStatusEventsHashtable;
        /// <summary>
        /// Measurement subscribers to Guid; same rules as the complete table.
        /// </summary>
        private Hashtable m_MeasurementEventsHashtable;
        /// <summary>
        /// Physics debug subscribers to Guid; same rules as the complete table.
        /// </summary>
        private Hashtable m_PhysicsDebugEventsHashtable;
        #endregion

        #region Event Handler Implementations

        #region Complete Event

        /// <summary>
        /// Adds an event handler to the event handler list.
        /// </summary>
        /// <param name="handler">completeEvent delegate.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "By Design")]
        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            // The lock on this is shared by all five tables, the Fire methods and the callbacks,
            // so an add cannot interleave with a fire in progress on any channel.
            Monitor.Enter(this);

            if (m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }


            // Keys use delegate equality. A second Add with an equal delegate is ignored and keeps
            // the first Guid, even when a different Guid is passed.
            if (!m_CompleteEventsHashtable.ContainsKey(handler))
            {
                m_CompleteEventsHashtable.Add(handler, guid);
                // The 201st distinct subscriber and every later one only cause a critical trace;
                // they are still added.
                if (m_CompleteEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "PhysicsStatusAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200" +
                        ", memory problems possible");
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes an event handler from the event handler list.
        /// </summary>
        /// <param name="handler">completeEvent delegate.</param>
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            // Removal is by delegate alone and the guid argument is not consulted. Removing a
            // delegate that was never added changes nothing.
            Monitor.Enter(this);

            if (m_CompleteEventsHashtable != null)
            {
                m_CompleteEventsHashtable.Remove(handler);
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Fires the complete event.
        /// </summary>
        /// <param name="sender">Original source of algo event.</param>
        /// <param name="args">status.</param>
        public void FireComplete(object sender, object args)
        {
            // When no subscriber has ever been added, this returns without taking the lock.
            if (m_CompleteEventsHashtable == null)
            {
                return;
            }

            Monitor.Enter(this);

            // The keys are first copied into a separate list because the catch below may remove
            // entries. Changing a Hashtable while enumerating its key collection would invalidate
            // that enumerator.
            IEnumerator enumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();
            ArrayList list = new ArrayList();
            while (enumerator.MoveNext())
            {
                list.Add(enumerator.Current);
            }
            enumerator = list.GetEnumerator();

            while (enumerator.MoveNext())
            {
                CompleteEventHandler handler = null;
                try
                {
                    handler = (CompleteEventHandler)enumerator.Current;
                    // The Guid stored at registration is looked up for each subscriber.
                    Guid guid = (Guid)m_CompleteEventsHashtable[handler];
                    bool fireIt = false;
                    // getAll fires every subscriber; otherwise only subscribers registered with
                    // the Guid of the last executed request are fired.
                    if (EventFilterLevel == EventFilterLevel.getAll) fireIt = true;
                    else if (guid == m_Inputs.Guid) fireIt = true;

                    if (fireIt)
                    {
                        // Remote subscribers, recognised as transparent proxies, are called
                        // asynchronously so a slow client does not stall the loop, and
                        // CompleteCallback finishes each call. Local subscribers run synchronously
                        // on this thread while the lock on this is held.
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            // Subscribers always receive this algorithm as sender, whatever sender
                            // argument was passed in.
                            handler.BeginInvoke(this, args, this.CompleteCallback,
                                                null);
                        }
                        else
                        {
                            handler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("PhysicsStatusAlgorithm.FireComplete()", ex);

                    // A subscriber is removed only when a SocketException occurs or when handler
                    // is still null because the cast failed. Any other exception is traced and the
                    // subscriber stays registered.
                    if ((handler == null) || ((ex is System.Net.Sockets.SocketException)))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PhysicsStatusAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Completes an asynchronous call started by FireComplete and runs when that remote call
        /// finishes.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "By Design")]
        [SuppressMessage("Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "result", Justification = "By Design")]
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler handler = null;
            try
            {
                // The remoting AsyncResult gives back the delegate that was invoked. EndInvoke
                // then rethrows any exception the remote call raised, which is what the catch
                // inspects.
                var delAsync = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                handler = (CompleteEventHandler)delAsync.AsyncDelegate;
                handler.EndInvoke(delAsync);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("PhysicsStatusAlgorithm.CompleteCallback()", ex);
                if ((handler == null) || ((ex is System.Net.Sockets.SocketException)))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PhysicsStatusAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    // The callback runs outside FireComplete's lock, so it takes the lock on this
                    // itself before removing the subscriber.
                    lock (this) m_CompleteEventsHashtable.Remove(handler);
                }
            }
        }
        #endregion

        #region Connection Event

        /// <summary>
        /// Adds an event handler to the event handler list.
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "By Design")]
        public void AddConnectionEventHandler(EventHandler handler, Guid guid)
        {
            // Same add rules as AddCompleteEventHandler: lazy table, duplicate delegates ignored,
            // and a trace once there are more than 200 subscribers.
            Monitor.Enter(this);

            if (m_ConnectionEventsHashtable == null)
            {
                m_ConnectionEventsHashtable = new Hashtable();
            }


            if (!m_ConnectionEventsHashtable.ContainsKey(handler))
            {
                m_ConnectionEventsHashtable.Add(handler, guid);
                if (m_ConnectionEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "PhysicsStatusAlgorithm.AddConnectionEventHandler() - Number of event handlers > 200" +
                        ", memory problems possible");
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes an event handler from the event handler list.
        /// </summary>
        /// <param name="handler"></param>
        public void RemoveConnectionEventHandler(EventHandler handler, Guid guid)
        {
            // Removal by delegate only; the guid argument is not used.
            Monitor.Enter(this);

            if (m_ConnectionEventsHashtable != null)
            {
                m_ConnectionEventsHashtable.Remove(handler);
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Fires the connection event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void FireConnection(object sender, EventArgs args)
        {
            // No lock is taken when no connection subscriber has ever been added.
            if (m_ConnectionEventsHashtable == null)
            {
                return;
            }

            Monitor.Enter(this);

            // Keys are copied before firing so the catch can remove entries safely, as in
            // FireComplete.
            IEnumerator enumerator = m_ConnectionEventsHashtable.Keys.GetEnumerator();
            ArrayList list = new ArrayList();
            while (enumerator.MoveNext())
            {
                list.Add(enumerator.Current);
            }
            enumerator = list.GetEnumerator();

            while (enumerator.MoveNext())
            {
                EventHandler handler = null;
                try
                {
                    handler = (EventHandler)enumerator.Current;
                    Guid guid = (Guid)m_ConnectionEventsHashtable[handler];
                    // Same filter as FireComplete: getAll, or a Guid match with the last executed
                    // request.
                    if (EventFilterLevel == EventFilterLevel.getAll || guid == m_Inputs.Guid)
                    {
                        // Remote proxies are called asynchronously and completed by
                        // ConnectionCallback; local subscribers run synchronously under the lock
                        // on this.
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, this.ConnectionCallback,
                                                null);
                        }
                        else
                        {
                            handler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("PhysicsStatusAlgorithm.FireConnection()", ex);

                    // Only a SocketException or a failed cast causes removal; other errors are
                    // just traced.
                    if ((handler == null) || (ex is System.Net.Sockets.SocketException))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PhysicsStatusAlgorithm.FireConnection() - Client disconnected, removing from hashtable");
                        m_ConnectionEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Completes asynchronous connection calls; exceptions come from EndInvoke as in
        /// CompleteCallback.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "By Design")]
        [SuppressMessage("Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "result", Justification = "By Design")]
        public void ConnectionCallback(IAsyncResult result)
        {
            EventHandler handler = null;
            try
            {
                var delAsync = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                handler = (EventHandler)delAsync.AsyncDelegate;
                handler.EndInvoke(delAsync);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("PhysicsStatusAlgorithm.ConnectionCallback()", ex);
                if ((handler == null) || (ex is System.Net.Sockets.SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PhysicsStatusAlgorithm.ConnectionCallback() - Client disconnected, removing from hashtable");
                    // Takes the lock on this itself because it runs outside FireConnection.
                    lock (this) m_ConnectionEventsHashtable.Remove(handler);
                }
            }
        }
        #endregion

        #region HardwareStatus Event

        /// <summary>
        /// Adds an event handler to the event handler list.
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "By Design")]
        public void AddHardwareStatusEventHandler(EventHandler handler, Guid guid)
        {
            // Same add rules as AddCompleteEventHandler, applied to the hardware status table.
            Monitor.Enter(this);


            if (m_HardwareStatusEventsHashtable == null)
            {
                m_HardwareStatusEventsHashtable = new Hashtable();
            }

            if (!m_HardwareStatusEventsHashtable.ContainsKey(handler))
            {
                m_HardwareStatusEventsHashtable.Add(handler, guid);
                if (m_HardwareStatusEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "PhysicsStatusAlgorithm.AddHardwareStatusEventHandler() - Number of event handlers > 200" +
                        ", memory problems possible");
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes an event handler from the event handler list.
        /// </summary>
        /// <param name="handler"></param>
        public void RemoveHardwareStatusEventHandler(EventHandler handler, Guid guid)
        {
            // Removal by delegate only; the guid argument is not used.
            Monitor.Enter(this);

            if (m_HardwareStatusEventsHashtable != null)
            {
                m_HardwareStatusEventsHashtable.Remove(handler);
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Fires the HardwareStatus event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void FireHardwareStatus(object sender, EventArgs args)
        {
            // No lock is taken when no hardware status subscriber has ever been added.
            if (m_HardwareStatusEventsHashtable == null)
            {
                return;
            }

            Monitor.Enter(this);

            // Keys are copied before firing so the catch can remove entries safely, as in
            // FireComplete.
            IEnumerator enumerator = m_HardwareStatusEventsHashtable.Keys.GetEnumerator();
            ArrayList list = new ArrayList();
            while (enumerator.MoveNext())
            {
                list.Add(enumerator.Current);
            }
            enumerator = list.GetEnumerator();

            while (enumerator.MoveNext())
            {
                EventHandler handler = null;
                try
                {
                    handler = (EventHandler)enumerator.Current;
                    Guid guid = (Guid)m_HardwareStatusEventsHashtable[handler];

                    // Same filter as FireComplete: getAll, or a Guid match with the last executed
                    // request.
                    if (EventFilterLevel == EventFilterLevel.getAll || guid == m_Inputs.Guid)
                    {
                        // Remote proxies are called asynchronously and completed by
                        // HardwareStatusCallback; local subscribers run synchronously under the
                        // lock on this.
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, this.HardwareStatusCallback, null);
                        }
                        else
                        {
                            handler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("PhysicsStatusAlgorithm.FireHardwareStatus()", ex);

                    // Only a SocketException or a failed cast causes removal; other errors are
                    // just traced.
                    if ((handler == null) || (ex is System.Net.Sockets.SocketException))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PhysicsStatusAlgorithm.FireHardwareStatus() - Client disconnected, removing from hashtable");
                        m_HardwareStatusEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Completes asynchronous hardware status calls, following the same pattern as
        /// CompleteCallback.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "By Design")]
        [SuppressMessage("Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "result", Justification = "By Design")]
        public void HardwareStatusCallback(IAsyncResult result)
        {
            EventHandler handler = null;

            try
            {
                var delAsync = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                handler = (EventHandler)delAsync.AsyncDelegate;
                handler.EndInvoke(delAsync);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("PhysicsStatusAlgorithm.HardwareStatusCallback()", ex);
                if ((handler == null) || (ex is System.Net.Sockets.SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PhysicsStatusAlgorithm.HardwareStatusCallback() - Client disconnected, removing from hashtable");
                    // Takes the lock on this itself because it runs outside FireHardwareStatus.
                    lock (this) m_HardwareStatusEventsHashtable.Remove(handler);
                }
            }
        }
        #endregion

        #region Measurement Event

        /// <summary>
        /// Adds an event handler to the event handler list.
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "By Design")]
        public void AddMeasurementEventHandler(EventHandler handler, Guid guid)
        {
            // Same add rules as AddCompleteEventHandler, applied to the measurement table.
            Monitor.Enter(this);


            if (m_MeasurementEventsHashtable == null)
            {
                m_MeasurementEventsHashtable = new Hashtable();
            }

            if (!m_MeasurementEventsHashtable.ContainsKey(handler))
            {
                m_MeasurementEventsHashtable.Add(handler, guid);
                if (m_MeasurementEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "PhysicsStatusAlgorithm.AddMeasurementEventHandler() - Number of event handlers > 200" +
                        ", memory problems possible");
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes an event handler from the event handler list.
        /// </summary>
        /// <param name="handler"></param>
        public void RemoveMeasurementEventHandler(EventHandler handler, Guid guid)
        {
            // Removal by delegate only; the guid argument is not used.
            Monitor.Enter(this);

            if (m_MeasurementEventsHashtable != null)
            {
                m_MeasurementEventsHashtable.Remove(handler);
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Fire Measurment Event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void FireMeasurement(object sender, EventArgs args)
        {
            // No lock is taken when no measurement subscriber has ever been added.
            if (m_MeasurementEventsHashtable == null)
            {
                return;
            }

            Monitor.Enter(this);

            // Keys are copied before firing so the catch can remove entries safely, as in
            // FireComplete.
            IEnumerator enumerator = m_MeasurementEventsHashtable.Keys.GetEnumerator();
            ArrayList list = new ArrayList();
            while (enumerator.MoveNext())
            {
                list.Add(enumerator.Current);
            }
            enumerator = list.GetEnumerator();

            while (enumerator.MoveNext())
            {
                EventHandler handler = null;
                try
                {
                    handler = (EventHandler)enumerator.Current;
                    Guid guid = (Guid)m_MeasurementEventsHashtable[handler];
                    // Same filter as FireComplete: getAll, or a Guid match with the last executed
                    // request.
                    if (EventFilterLevel == EventFilterLevel.getAll || guid == m_Inputs.Guid)
                    {
                        // Remote proxies are called asynchronously and completed by
                        // MeasurementCallback; local subscribers run synchronously under the lock
                        // on this.
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, this.MeasurementCallback,
                                                null);
                        }
                        else
                        {
                            handler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("PhysicsStatusAlgorithm.FireMeasurement()", ex);
                    // Only a SocketException or a failed cast causes removal; other errors are
                    // just traced.
                    if ((handler == null) || (ex is System.Net.Sockets.SocketException))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PhysicsStatusAlgorithm.FireMeasurement() - Client disconnected, removing from hashtable");
                        m_MeasurementEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Completes asynchronous measurement calls, following the same pattern as
        /// CompleteCallback.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "By Design")]
        [SuppressMessage("Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "result", Justification = "By Design")]
        public void MeasurementCallback(IAsyncResult result)
        {
            EventHandler handler = null;
            try
            {
                var delAsync = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                handler = (EventHandler)delAsync.AsyncDelegate;
                handler.EndInvoke(delAsync);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("PhysicsStatusAlgorithm.MeasurementCallback()", ex);
                if ((handler == null) || (ex is System.Net.Sockets.SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PhysicsStatusAlgorithm.MeasurementCallback() - Client disconnected, removing from hashtable");
                    // Takes the lock on this itself because it runs outside FireMeasurement.
                    lock (this) m_MeasurementEventsHashtable.Remove(handler);
                }
            }
        }
        #endregion

        #region PhysicsDebug Event

        /// <summary>
        /// Adds an event handler to the event handler list.
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="guid"></param>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "By Design")]
        public void AddPhysicsDebugEventHandler(EventHandler handler, Guid guid)
        {
            // Subscribers register a plain EventHandler, but the args they receive are the
            // DebugInfoEventArgs built by PhysicsDebugEventHandler. The add rules match
            // AddCompleteEventHandler.
            Monitor.Enter(this);

            if (m_PhysicsDebugEventsHashtable == null)
            {
                m_PhysicsDebugEventsHashtable = new Hashtable();
            }

            if (!m_PhysicsDebugEventsHashtable.ContainsKey(handler))
            {
                m_PhysicsDebugEventsHashtable.Add(handler, guid);
                if (m_PhysicsDebugEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "PhysicsStatusAlgorithm.AddPhysicsDebugEventHandler() - Number of event handlers > 200" +
                        ", memory problems possible");
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Removes an event handler from the event handler list.
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="guid"></param>
        public void RemovePhysicsDebugEventHandler(EventHandler handler, Guid guid)
        {
            // Removal by delegate only; the guid argument is not used.
            Monitor.Enter(this);

            if (m_PhysicsDebugEventsHashtable != null)
            {
                m_PhysicsDebugEventsHashtable.Remove(handler);
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Fires the PhysicsDebug event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void FirePhysicsDebug(object sender, EventArgs args)
        {
            // No lock is taken when no debug subscriber has ever been added.
            if (m_PhysicsDebugEventsHashtable == null)
            {
                return;
            }

            Monitor.Enter(this);

            // Keys are copied before firing so the catch can remove entries safely, as in
            // FireComplete.
            IEnumerator enumerator = m_PhysicsDebugEventsHashtable.Keys.GetEnumerator();
            ArrayList list = new ArrayList();
            while (enumerator.MoveNext())
            {
                list.Add(enumerator.Current);
            }
            enumerator = list.GetEnumerator();

            while (enumerator.MoveNext())
            {
                EventHandler handler = null;
                try
                {
                    handler = (EventHandler)enumerator.Current;
                    Guid guid = (Guid)m_PhysicsDebugEventsHashtable[handler];

                    // Same filter as FireComplete: getAll, or a Guid match with the parameters
                    // stored by Execute, not with the request that triggered this debug event.
                    if (EventFilterLevel == EventFilterLevel.getAll || guid == m_Inputs.Guid)
                    {
                        // Remote proxies are called asynchronously and completed by
                        // PhysicsDebugCallback; local subscribers run synchronously under the lock
                        // on this.
                        if (RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            handler.BeginInvoke(this, args, this.PhysicsDebugCallback, null);
                        }
                        else
                        {
                            handler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("PhysicsStatusAlgorithm.FirePhysicsDebug()", ex);

                    // Only a SocketException or a failed cast causes removal; other errors are
                    // just traced.
                    if ((handler == null) || (ex is System.Net.Sockets.SocketException))
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "PhysicsStatusAlgorithm.FirePhysicsDebug() - Client disconnected, removing from hashtable");
                        m_PhysicsDebugEventsHashtable.Remove(handler);
                    }
                }
            }

            Monitor.Exit(this);
        }

        /// <summary>
        /// Completes asynchronous debug calls, following the same pattern as CompleteCallback.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", Justification = "By Design")]
        [SuppressMessage("Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "result", Justification = "By Design")]
        public void PhysicsDebugCallback(IAsyncResult result)
        {
            EventHandler handler = null;

            try
            {
                var delAsync = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                handler = (EventHandler)delAsync.AsyncDelegate;
                handler.EndInvoke(delAsync);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("PhysicsStatusAlgorithm.PhysicsDebugCallback()", ex);
                if ((handler == null) || (ex is System.Net.Sockets.SocketException))
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "PhysicsStatusAlgorithm.PhysicsDebugCallback() - Client disconnected, removing from hashtable");
                    // Takes the lock on this itself because it runs outside FirePhysicsDebug.
                    lock (this) m_PhysicsDebugEventsHashtable.Remove(handler);
                }
            }
        }
        #endregion
        #endregion
    }
}
