/*
 * Drives a USB noise source on request and tells subscribed clients the outcome. Execute finds the
 * device through the USB device manager and applies the requested mode, temperature read,
 * calibration read and power state. It stores the results and any logged error info in m_Outputs.
 * FireComplete later hands that same m_Outputs to each handler registered through
 * AddCompleteEventHandler, calling remoting proxies asynchronously and local handlers directly.
 * The handler table is shared between callers, guarded by the object's own monitor, and pruned of
 * handlers whose client fails with a socket error.
 */
using System.Diagnostics;
using System.Collections;

using Agilent.Physics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Net.Sockets;
using HADS;

namespace Agilent.SAPhysics.NoiseSource
{
    public class NoiseSourceAlgorithm : PhysicsAlgorithm, INoiseSourceEventsAlgorithm
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="server">Reference to main physics server</param>
        public NoiseSourceAlgorithm(PhysicsServer server)
            : base(server)
        {
            // Outputs exist from construction, so FireComplete has an object to send even before
            // any Execute has run.
            m_Outputs = new CompleteEventArgs();
        }


        /// <summary>
        /// Executes the requested noise source operation
        /// </summary>
        /// <param name="parameters">Parameters encapsulated in object</param>
        public override void Execute(IPhysicsParameters parameters)
        {
            try
            {
                // A fresh args object on each run keeps results of an earlier call out of this
                // one.
                m_Outputs = new CompleteEventArgs();
                // m_Inputs outlives this call because FireComplete filters handlers by its Guid.
                m_Inputs = parameters as NoiseSourceParameters;
                USBNoiseSourceControl usbNoiseSource = UsbDeviceManager.Instance.GetUsbDevice<USBNoiseSourceControl>();

                // With no device, or below with neither a HID nor a WinUSB handle, nothing is sent
                // to the hardware and temperature and EEPROM outputs are left unset.
                if (usbNoiseSource == null)
                {
                    m_Outputs.SetValidHardware(false);
                }
                else if (usbNoiseSource.HidDevice == null && usbNoiseSource.WinUsbDevice == null)
                {
                    m_Outputs.SetValidHardware(false);
                }
                else
                {
					// The mode is applied before the reads below and before the power state.
					usbNoiseSource.NoiseSourceMode = m_Inputs.NoiseSourceType;
                    m_Outputs.SetValidHardware(true);
                    // Off mode skips both reads and reports temperature 0 and an empty EEPROM
                    // table, whatever TemperatureReadOn and EepromFormatType say.
                    if (m_Inputs.NoiseSourceType == NoiseSourceType.Off)
                    {
                        m_Outputs.SetTemperature(0.0D);
                        m_Outputs.SetEepromData(new Hashtable());
                    }
                    else
                    {
                        // With reading turned off, 0.0 is reported, the same value Off mode gives.
                        if (!m_Inputs.TemperatureReadOn)
                        {
                            m_Outputs.SetTemperature(0.0D);
                        }
                        else
                        {
                            m_Outputs.SetTemperature(usbNoiseSource.SNSTemperature);
                        }

                        // The else branch never inspects the format value, so every format other
                        // than None produces the same single-entry table.
                        if (m_Inputs.EepromFormatType == EepromFormatType.None)
                        {
                            m_Outputs.SetEepromData(new Hashtable());
                        }
                        else
                        {
                            Hashtable hashTable = new Hashtable();
                            
                            // The table is new, so Hashtable.Add cannot hit a duplicate key here.
                            hashTable.Add("EnrFile", usbNoiseSource.GetSNSCalData());
                        
                            m_Outputs.SetEepromData(hashTable);
                        
                        }
                    }


                    // Power on is set last, after the noise source has been configured.
                    usbNoiseSource.PowerOn = m_Inputs.PowerOn;
                }

            }
           
            catch (System.Exception ex)
            {
                // A failure anywhere above also skips the later steps, including setting PowerOn.
                Agilent.Physics.Logging.PhysicsTrace.TraceException("NoiseSourceAlgorithm.Execute()", ex);
                // Recorded as a critical error so that RetrieveErrorInfo in the finally block
                // carries it to clients.
                this.insertError(ReportEnumType.ReportCriticalError, "NoiseSourceAlgorithm.Execute() - " + ex.Message.ToString());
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

        /// <summary>
        /// This method adds an event handler to the
        /// private event handler hashtable list.
        /// </summary>
        /// <param name="handler">Event handler to add to caller list</param>
        /// <param name="guid">Guid for measurement</param>
        public void AddCompleteEventHandler(CompleteEventHandler handler, System.Guid guid)
        {

            // This is the same monitor used by RemoveCompleteEventHandler, FireComplete and the
            // lock in CompleteCallback.
            System.Threading.Monitor.Enter(this);

            if (this.m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }

            // The handler itself is the key, so registering it again does nothing and keeps its
            // first Guid.
            if (!m_CompleteEventsHashtable.ContainsKey(handler))
            {
                m_CompleteEventsHashtable.Add(handler, guid);

                // Only a warning: the handler is still added, so the 201st and every later
                // registration logs it.
                if (m_CompleteEventsHashtable.Count > 200)
                {
                    Agilent.Physics.Logging.PhysicsTrace.Trace(TraceEventType.Critical,
                        "NoiseSourceAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }

            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// This method is called from client and causes the event handler to be
        /// removed from the list
        /// </summary>
        /// <param name="handler">Event handler to remove</param>
        /// <param name="guid">Guid of event that handler is signed up for</param>
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, System.Guid guid)
        {

            System.Threading.Monitor.Enter(this);

            if (m_CompleteEventsHashtable != null)
            {
                // Only the handler identifies the entry; the Guid argument plays no part, and
                // removing an unknown handler does nothing.
                m_CompleteEventsHashtable.Remove(handler);
            }

            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// FireComplete notification
        /// </summary>
        /// <param name="sender">Sender of the notification</param>
        /// <param name="args">Notification arguments</param>
        new public void FireComplete(object sender, object args)
        {
            // With nothing ever registered there is no one to notify.
            if (this.m_CompleteEventsHashtable == null)
            {
                return;
            }

            System.Threading.Monitor.Enter(this);

            // Keys are copied into a list first because the catch below removes entries, and a
            // Hashtable cannot change while its keys are being enumerated.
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

                    // With EventFilterLevel None every handler is called; otherwise only handlers
                    // registered with the Guid of the last parameters, e.g. a handler added with
                    // Guid A gets nothing when the last Execute carried Guid B.
                    if ((EventFilterLevel == Agilent.Physics.EventFilterLevel.None) || (guid == m_Inputs.Guid))
                    {


                        // A remoting proxy is called with BeginInvoke so the loop does not wait on
                        // the remote client while holding the monitor; its outcome arrives in
                        // CompleteCallback.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(temp.Target))
                        {
                            temp.BeginInvoke(this, args, new System.AsyncCallback(CompleteCallback), null);
                        }
                        else
                        {
                            // Local handlers run synchronously on this thread, still inside the
                            // monitor.
                            temp.Invoke(this, args);
                        }

                    }
                }
                catch (System.Exception ex)
                {
                    // Any other exception is only traced, and the handler stays registered for the
                    // next notification.
                    Agilent.Physics.Logging.PhysicsTrace.TraceException("NoiseSourceAlgorithm.FireComplete()", ex);

                    // remove the client from the list if the client has disconnected
                    if ((temp == null) || (ex is SocketException))
                    {
                        Agilent.Physics.Logging.PhysicsTrace.Trace(
                                    TraceEventType.Critical,
                                    "NoiseSourceAlgorithm.FireComplete() - Client disconnected, removing from hashtable");

                        m_CompleteEventsHashtable.Remove(temp);
                    }
                }
            }

            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// This method is called when complete callback is used
        /// </summary>
        /// <param name="result">Data containing the async delegate state</param>
        public void CompleteCallback(System.IAsyncResult result)
        {
            CompleteEventHandler temp = null;

            try
            {
                // BeginInvoke on a delegate yields an AsyncResult whose AsyncDelegate is the
                // handler that was called.
                AsyncResult asyncResult = (AsyncResult)result;
                temp = (CompleteEventHandler)asyncResult.AsyncDelegate;
                // EndInvoke rethrows any exception from the remote call, which is how socket
                // failures reach the catch below.
                temp.EndInvoke(asyncResult);
            }
            catch (System.Exception ex)
            {
                Agilent.Physics.Logging.PhysicsTrace.TraceException("NoiseSourceAlgorithm.CompleteCallback()", ex);

                // remove the client from the list if the client has disconnected
                if ((temp == null) || (ex is SocketException))
                {
                    Agilent.Physics.Logging.PhysicsTrace.Trace(
                                        TraceEventType.Critical,
                                        "NoiseSourceAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");

                    // This runs on a different thread from FireComplete; lock(this) takes the same
                    // monitor as the Monitor.Enter(this) calls elsewhere.
                    lock (this)
                    {
                        m_CompleteEventsHashtable.Remove(temp);
                    }
                }
            }
        }

        #region Private Members
        /// <summary>
        /// Parameters of the last Execute; their Guid drives the handler filter.
        /// </summary>
        private NoiseSourceParameters m_Inputs;
        private CompleteEventArgs m_Outputs;
        /// <summary>
        /// Maps each registered handler to the Guid it subscribed with; created on first
        /// registration.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;

        #endregion

    }
}
