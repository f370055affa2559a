/*
 * Answers compatible-source queries with a fixed list and no hardware access. Execute reads the
 * request type, fills the outputs with one hard-coded CompatibleSource for the two identify
 * requests, and logs an error for any other type. The finally block attaches the error information
 * to the outputs. FireComplete then delivers them to registered handlers, filtered either by host
 * level or by the latest request's Guid. Handlers are kept in a hashtable guarded by the monitor
 * on this instance.
 */
using Agilent.Physics.Logging;
using System;
using System.Diagnostics;
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.CompatibleSources
{
	public class CompatibleSourcesAlgorithm : PhysicsAlgorithm, ICompatibleSourcesEventsAlgorithm
	{
        ////////////////////////////////////
        // Private members
        ///////////////////////////////////
        private CompatibleSourcesParameters m_Inputs;
        /// <summary>
        /// Created in the constructor as well as in each Execute, so calling FireComplete before
        /// any Execute still sends an args object rather than null.
        /// </summary>
        private CompleteEventArgs m_Outputs;       

        ////////////////////////////////////
        // Public methods
        ///////////////////////////////////
		public CompatibleSourcesAlgorithm(PhysicsServer server)
            :base(server)
		{            
            m_Outputs = new CompleteEventArgs();
		}

        public override void Execute(IPhysicsParameters parameters)
        {
            try
            {
                // If the parameters are of another type, m_Inputs is null and reading RequestType
                // throws; the catch below logs that as a runtime error.
                m_Inputs = parameters as CompatibleSourcesParameters;
                m_Outputs = new CompleteEventArgs();
                CompatibleSourcesRequestType reqType = m_Inputs.RequestType;
                switch (reqType)
                {
                    // Both identify request types get the same answer: a one-element array built
                    // from constant strings.
                    case CompatibleSourcesRequestType.IdentifyAll:
                    case CompatibleSourcesRequestType.IdentifyNonManeaterSources:
                        {
                            CompatibleSource[] sources = new CompatibleSource[1];
                            sources[0] = new CompatibleSource("Agilent", "M9381", "CRFSource", "E6630AVisaAddress", "E6630ASerialNumber");
                            m_Outputs.SetCompatibleSources(sources);
                            break;
                        }

                    // An unhandled request type only logs an error. The outputs carry no source
                    // list and no error flag is set; only the information attached in finally
                    // reports the problem.
                    default:
                        {
                            ErrorUtil.InsertAndTraceError(this, ReportEnumType.Runtime, null, "RequestType not handled: " + m_Inputs.RequestType);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.Runtime, null, ex);             
            }
            finally
            {
                // Runs on every path, so the outputs carry this run's error information even after
                // an exception.
                m_Outputs.setInformation(RetrieveErrorInfo());                
            }
        }

        /// <summary>
        /// Delivers m_Outputs from the latest Execute through the handler table below.
        /// </summary>
        public override void FireComplete()
        {
            FireComplete(this, m_Outputs);
        }

        #region CompleteEvents
        /// <summary>
        /// Implementing the ICompatibleSourcesEventsAlgorithm interface
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;

        /// <summary>
        /// Handler delegates are the keys and client Guids the values. The table is created on
        /// first registration, and duplicates are ignored. Past 200 entries only a critical trace
        /// is written; the handler is still added.
        /// </summary>
        public void AddCompleteEventHandler(CompleteEventHandler handler, System.Guid guid)
        {
            System.Threading.Monitor.Enter(this);

            if (this.m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }
            if (!m_CompleteEventsHashtable.ContainsKey(handler))
            {
                m_CompleteEventsHashtable.Add(handler, guid);
                if (m_CompleteEventsHashtable.Count > 200)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "CompatibleSourcesAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }
            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// The guid argument is not used; removal is by handler alone and does nothing when no
        /// table exists yet.
        /// </summary>
        public void RemoveCompleteEventHandler(CompleteEventHandler handler, System.Guid guid)
        {
            System.Threading.Monitor.Enter(this);
            if (m_CompleteEventsHashtable != null)
            {
                m_CompleteEventsHashtable.Remove(handler);
            }
            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// Snapshots the keys into removeList so that failing clients can be removed from the table
        /// during the loop. The whole delivery runs under the monitor on this instance.
        /// </summary>
        public void FireComplete(object sender, object args)
        {
            if (null == m_CompleteEventsHashtable)
            {
                return;
            }
            System.Threading.Monitor.Enter(this);
            System.Collections.IEnumerator eventEnumerator = m_CompleteEventsHashtable.Keys.GetEnumerator();
            System.Collections.ArrayList removeList = new System.Collections.ArrayList();
            while (eventEnumerator.MoveNext())
            {
                removeList.Add(eventEnumerator.Current);
            }
            eventEnumerator = removeList.GetEnumerator();
            while (eventEnumerator.MoveNext())
            {
                CompleteEventHandler dlg = null;
                try
                {
                    dlg = (CompleteEventHandler)eventEnumerator.Current;
                    System.Guid registeredGuid = (System.Guid)m_CompleteEventsHashtable[dlg];

                    // m_Inputs comes from the latest Execute; under host-level filtering its Guid
                    // is never read, because of short-circuit evaluation.
                    if ((EventFilterLevel == EventFilterLevel.HostLevel) || registeredGuid == m_Inputs.Guid) //test for host level filter first for speed of operation
                    {
                        // Remote proxies are invoked asynchronously, with CompleteCallback
                        // finishing the call. Local handlers run synchronously while the monitor
                        // is held.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(dlg.Target))
                        {
                            dlg.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), null);
                        }
                        else
                        {
                            dlg.Invoke(this, args);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    PhysicsTrace.TraceException("CompatibleSourcesAlgorithm.FireComplete()", e);
                    // A handler is dropped after a socket failure; any other exception leaves it
                    // registered.
                    if (null == dlg || e is System.Net.Sockets.SocketException)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "CompatibleSourcesAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove(dlg);
                    }
                }
            }
            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// Finishes a remote call begun in FireComplete. EndInvoke surfaces exceptions from the
        /// remote side, and a socket failure unregisters that client under the same monitor that
        /// FireComplete takes.
        /// </summary>
        public void CompleteCallback(IAsyncResult result)
        {
            CompleteEventHandler dlg = null;
            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult ar = (System.Runtime.Remoting.Messaging.AsyncResult)result;
                dlg = (CompleteEventHandler)ar.AsyncDelegate;
                dlg.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("CompatibleSourcesAlgorithm.CompleteCallback()", ex);
                if (null == dlg || ex is System.Net.Sockets.SocketException)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "CompatibleSourcesAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    lock (this)
                    {
                        m_CompleteEventsHashtable.Remove(dlg);
                    }
                }
            }
        }
        #endregion
	}
}
