/*
 * Reads, stores or resets hardware statistics on each PIM the hardware manager reports that
 * supports diagnostic access, then notifies subscribed clients. Execute walks the hardware list
 * once and applies the action from the parameters to each diagnostic PIM. For reads it gathers all
 * statistics into one list in m_Outputs, and error info is attached in every case. FireComplete
 * later delivers m_Outputs to handlers from a shared table, filtered by the Guid of the last
 * parameters, calling remoting proxies asynchronously through CompleteCallback and local ones
 * directly. Every access to that table goes through the object's own monitor.
 */
using System.Diagnostics;
using System.Collections;
using Agilent.Physics;
using Agilent.ObtPhysics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Net.Sockets;
using HADS;

namespace Agilent.SAPhysics.PhysicsHardwareStatistics
{

    /// Physics algorithm that reads, stores or defaults the hardware statistics
    /// of all PIMs.
    public class PhysicsHardwareStatisticsAlgorithm : PhysicsAlgorithm, IPhysicsHardwareStatisticsEventsAlgorithm
    {
        /// Constructor
        /// Reference to main physics server
        public PhysicsHardwareStatisticsAlgorithm(PhysicsServer server)
            : base(server)
        {
            // Outputs exist from construction, so FireComplete has something to send before any
            // Execute.
            m_Outputs = new CompleteEventArgs();
            // This class assigns the two-element array only here, with zeros; Execute hands it
            // over as temperature extremes on every run.
            m_Temperatures = new double[2] { 0, 0 };
        }

        /// Executes the read, store or set to default
        public override void Execute(IPhysicsParameters parameters)
        {
            try
            {
                // One list for all PIMs: two PIMs returning 3 and 4 entries give 7 entries, in
                // hardware-list order.
                ArrayList statsList = new ArrayList();
                // Kept after Execute because FireComplete filters handlers by its Guid.
                m_Inputs = parameters as PhysicsHardwareStatisticsParameters;
                m_Outputs = new CompleteEventArgs();
                // Set before the loop, so the extremes are in the outputs even if the loop throws.
                m_Outputs.SetTemperatureExtremes(m_Temperatures);
                foreach (Agilent.ObtPhysics.PimObject hardware in HardwareFactory.Instance.HardwareManager.GetAllHardware())
                {
                    // Hardware without diagnostic access is skipped without any error.
                    IPimDiagAccess diagHardware = hardware as IPimDiagAccess;
                    if (diagHardware != null)
                    {
                        // An exception from one PIM ends the loop, so earlier PIMs keep the change
                        // and later ones are not touched.
                        switch (m_Inputs.Mode)
                        {
                            case HardwareStatsAction.SetToDefault:
                                {
                                    // The same Defaults object is passed to every PIM.
                                    diagHardware.DefaultHardwareStatistics(m_Inputs.Defaults);
                                    break;
                                }

                            case HardwareStatsAction.Store:
                                {
                                    diagHardware.StoreHardwareStatistics();
                                    break;
                                }

                            case HardwareStatsAction.Read:
                                {
                                    statsList.AddRange(diagHardware.GetHardwareStatistics());
                                    break;
                                }
                            // Any other mode value leaves every PIM unchanged.
                            default:
                                {
                                    break;
                                }
                        }
                    }

                }
                // Only Read sets output data; Store and SetToDefault runs, and reads that threw,
                // carry only the temperature extremes and error info.
                if (m_Inputs.Mode == HardwareStatsAction.Read)
                {
                    m_Outputs.SetOutputData(statsList);
                }
            }
            catch (System.Exception ex)
            {
                // Recorded as a critical error so the finally block passes it on to clients.
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.ReportCriticalError, null, ex);
            }
            finally
            {
                // Runs on success and failure alike, so the outputs always carry the collected
                // error info.
                m_Outputs.setInformation(this.RetrieveErrorInfo());
            }
        }

        public override void FireComplete()
        {
            // Sends the result of the most recent Execute, with this algorithm as sender.
            this.FireComplete(this, m_Outputs);
        }

        /// This method adds an event handler to the
        /// private event handler hashtable list.
        /// Event handler to add to caller list
        /// Guid for measurement
        public void AddCompleteEventHandler(CompleteEventHandler handler, System.Guid guid)
        {

            // Same monitor as RemoveCompleteEventHandler, FireComplete and the lock in
            // CompleteCallback.
            System.Threading.Monitor.Enter(this);

            if (this.m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }

            // Keyed by handler, so a repeat registration does nothing and keeps the first Guid.
            if (!m_CompleteEventsHashtable.ContainsKey(handler))
            {
                m_CompleteEventsHashtable.Add(handler, guid);

                // Only a warning: the handler is still added, and every registration beyond 200
                // logs again.
                if (m_CompleteEventsHashtable.Count > 200)
                {
                    Agilent.Physics.Logging.PhysicsTrace.Trace(TraceEventType.Critical,
                        "PhysicsHardwareStatisticsAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }

            System.Threading.Monitor.Exit(this);
        }

        /// This method is called from client and causes the event handler to be
        /// removed from the list
        /// Event handler to remove
        /// Guid of event that handler is signed up for
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, System.Guid guid)
        {

            System.Threading.Monitor.Enter(this);

            if (m_CompleteEventsHashtable != null)
            {
                // The Guid argument is not used; removing an unknown handler does nothing.
                m_CompleteEventsHashtable.Remove(handler);
            }

            System.Threading.Monitor.Exit(this);
        }

        /// FireComplete notification
        /// Sender of the notification
        /// Notification arguments
        new public void FireComplete(object sender, object args)
        {
            if (this.m_CompleteEventsHashtable == null)
            {
                return;
            }

            System.Threading.Monitor.Enter(this);

            // Keys are copied out first because the catch below removes entries, which a live
            // Hashtable key enumeration would not allow.
            System.Collections.IEnumerator myEnumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();

            ArrayList removalList = new ArrayList();

            // first enumerate to get client handlers to remove
            while (myEnumerator.MoveNext())
            {
                removalList.Add(myEnumerator.Current);
            }

            myEnumerator = removalList.GetEnumerator();

            // time to remove
            while (myEnumerator.MoveNext())
            {
                CompleteEventHandler temp = null;

                try
                {
                    temp = (CompleteEventHandler)myEnumerator.Current;
                    System.Guid guid = (System.Guid)m_CompleteEventsHashtable[temp];

                    // With EventFilterLevel None everyone is called; otherwise only handlers
                    // registered with the Guid of the last parameters.
                    if ((EventFilterLevel == Agilent.Physics.EventFilterLevel.None) || (guid == m_Inputs.Guid))
                    {


                        // Remote handlers are started with BeginInvoke so the loop does not wait
                        // on them while holding the monitor.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(temp.Target))
                        {
                            temp.BeginInvoke(this, args, new System.AsyncCallback(CompleteCallback), null);
                        }
                        else
                        {
                            // Local handlers run synchronously on this thread, inside the monitor.
                            temp.Invoke(this, args);
                        }

                    }
                }
                catch (System.Exception ex)
                {
                    // Other exceptions are only traced, and the handler stays registered.
                    Agilent.Physics.Logging.PhysicsTrace.TraceException("PhysicsHardwareStatisticsAlgorithm.FireComplete()", ex);

                    // remove the client from the list if the client has disconnected
                    if ((temp == null) || (ex is SocketException))
                    {
                        Agilent.Physics.Logging.PhysicsTrace.Trace(
                                    TraceEventType.Critical,
                                    "PhysicsHardwareStatisticsAlgorithm.FireComplete() - Client disconnected, removing from hashtable");

                        m_CompleteEventsHashtable.Remove(temp);
                    }
                }
            }

            System.Threading.Monitor.Exit(this);
        }

        /// This method is called when complete callback is used
        /// Data containing the async delegate state
        public void CompleteCallback(System.IAsyncResult result)
        {
            CompleteEventHandler temp = null;

            try
            {
                AsyncResult asyncResult = (AsyncResult)result;
                temp = (CompleteEventHandler)asyncResult.AsyncDelegate;
                // EndInvoke rethrows the remote handler's exception, letting socket failures reach
                // the catch below.
                temp.EndInvoke(asyncResult);
            }
            catch (System.Exception ex)
            {
                Agilent.Physics.Logging.PhysicsTrace.TraceException("PhysicsHardwareStatisticsAlgorithm.CompleteCallback()", ex);

                // remove the client from the list if the client has disconnected
                if ((temp == null) || (ex is SocketException))
                {
                    Agilent.Physics.Logging.PhysicsTrace.Trace(
                                        TraceEventType.Critical,
                                        "PhysicsHardwareStatisticsAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");

                    // Runs on a different thread from FireComplete; lock(this) is the same monitor
                    // that Monitor.Enter(this) takes.
                    lock (this)
                    {
                        m_CompleteEventsHashtable.Remove(temp);
                    }
                }
            }
        }

        #region Private Members
        private PhysicsHardwareStatisticsParameters m_Inputs;
        private CompleteEventArgs m_Outputs;
        private double[] m_Temperatures;
        /// <summary>
        /// Maps each registered handler to its subscription Guid; created on first registration.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;

        #endregion

    }
}
