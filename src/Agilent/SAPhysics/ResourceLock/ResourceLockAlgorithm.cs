/*
 * Handles a ResourceLock request by asking a HADS.ResourceManager either to release resources by
 * handle or to acquire a list of resources, and records the outcome in a CompleteEventArgs object.
 * Execute validates the parameters, runs one of the two actions and then attaches the collected
 * error info; FireComplete and FirePolling deliver that same result object to registered handlers.
 * Handlers of each kind are kept in a Hashtable keyed by delegate with a Guid value, guarded by
 * locking on this instance. Remote handlers are called asynchronously, and a handler that fails
 * with a SocketException is dropped from its table.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics;

namespace Agilent.SAPhysics.ResourceLock
{
    public class ResourceLockAlgorithm : PhysicsAlgorithm, IResourceLockEventsAlgorithm
    {
        private HADS.ResourceManager m_ResourceManager;
        private ResourceLockParameters m_Inputs;
        /// <summary>
        /// Result of the last Execute; the parameterless FireComplete and FirePolling send this
        /// object, so they report the most recent request.
        /// </summary>
        private CompleteEventArgs m_Outputs;
        /// <summary>
        /// Maps each complete-event delegate to the Guid it was registered with; null until the
        /// first handler is added.
        /// </summary>
        private Hashtable m_CompleteEventsHashtable;
        /// <summary>
        /// Same mapping for polling handlers; this table is also handed to the resource manager
        /// when acquiring.
        /// </summary>
        private Hashtable m_PollingEventsHashtable;
        

        public ResourceLockAlgorithm(PhysicsServer server, HADS.ResourceManager resourceManager)
            : base(server)
        {
            // Resource manager supplied by the builder; every acquire and release call goes to it.
            m_ResourceManager = resourceManager;
        }

        public override void Execute(IPhysicsParameters parameters)
        {
            try
            {
                // With any other parameter type m_Inputs becomes null, so the checks in
                // VerifyInputParameters throw and the catch below logs the exception.
                m_Inputs = parameters as ResourceLockParameters;
                m_Outputs = new CompleteEventArgs();

                if (VerifyInputParameters())
                {
                    // Release is tested first, but VerifyInputParameters already rejects setting
                    // both flags, so at most one branch runs.
                    if (m_Inputs.ReleaseResource)
                    {
                        ReleaseResource();
                    }
                    else if (m_Inputs.AcquireResource)
                    {
                        AcquireResource();
                    }
                }
            }
            catch (Exception xcptn)
            {
                ErrorUtil.InsertAndTraceException(this, ReportEnumType.FAIL, null, xcptn);
            }
            finally
            {
                // Runs even after an exception, so the result carries the errors collected during
                // this call.
                m_Outputs.setInformation(RetrieveErrorInfo());
            }
        }

        public override void FireComplete()
        {
            // Sends the last Execute result to the complete handlers through the filtering
            // overload below.
            FireComplete(this, m_Outputs);
        }

        public void FirePolling()
        {
            // Sends the same result object as FireComplete, but to the polling handlers.
            FirePolling(this, m_Outputs);
        }

        private void ReleaseResource()
        {
            // Keyed by the list of resources each handle covers, with the handle as the value.
            Dictionary<List<ResourcesToAcquireEnum>, Guid> resourcesReleased = new Dictionary<List<ResourcesToAcquireEnum>, Guid>();
            List<Guid> failedToReleaseHandles = new List<Guid>();
            bool successfulRelease = true;

            for (int i = 0; i < m_Inputs.ResourcesToRelease.Count; i++)
            {
                Guid resourceHandle = m_Inputs.ResourcesToRelease[i];

                List<ResourcesToAcquireEnum> resourcesBeingReleased = m_ResourceManager.GetResourceFromHandle(resourceHandle);
                if (resourcesBeingReleased != null)      // if it's not null, then service recognized it is a valid item to release
                {
                    
                    resourcesReleased.Add(resourcesBeingReleased, resourceHandle);        // report the resources that were released
                }
            }

            // The whole handle list goes to the manager in one call, and its single success flag
            // decides the report: on failure every requested handle is listed as failed and the
            // map built above is dropped.
            successfulRelease = m_ResourceManager.ReleaseResource(m_Inputs.ResourcesToRelease);

            if (!successfulRelease)
            {
                // report the failures
                failedToReleaseHandles = m_Inputs.ResourcesToRelease;
                resourcesReleased = null;
            }
            else
                failedToReleaseHandles = null;

            m_Outputs.SetSuccessfulRelease(successfulRelease);
            m_Outputs.SetFailedToRelease(failedToReleaseHandles);
            m_Outputs.SetResourcesReleased(resourcesReleased);

            // The acquire fields are set to their empty values so the result states plainly that
            // nothing was acquired.
            m_Outputs.SetSuccessfulAcquire(false);
            m_Outputs.SetResourcesAcquiredHandle(Guid.Empty);
            m_Outputs.SetFailedToAcquire(null);
        }

        private void AcquireResource()
        {
            List<ResourcesToAcquireEnum> failedToAcquireResources = new List<ResourcesToAcquireEnum>();
            Guid acquiredHandle = Guid.Empty;
            bool successfulAcquire = true;

            // The polling handler table and the request Guid are passed along with the list; the
            // table is still null if no polling handler was ever added.
            acquiredHandle = m_ResourceManager.AcquireResource
                (m_Inputs.ResourcesToAcquire, this.m_PollingEventsHashtable, m_Inputs.Guid);

            if (acquiredHandle == Guid.Empty)     // if we didn't acquire the correct resources, it comes back empty
            {
                failedToAcquireResources = m_Inputs.ResourcesToAcquire;      // report the failure
                successfulAcquire = false;
            }
            else
                failedToAcquireResources = null;

            m_Outputs.SetSuccessfulAcquire(successfulAcquire);
            m_Outputs.SetResourcesAcquiredHandle(acquiredHandle);
            m_Outputs.SetFailedToAcquire(failedToAcquireResources);

            // The release fields are set to their empty values, mirroring ReleaseResource.
            m_Outputs.SetSuccessfulRelease(false);
            m_Outputs.SetResourcesReleased(null);
            m_Outputs.SetFailedToRelease(null);
        }

        private bool VerifyInputParameters()
        {
            bool AllOkay = true;

            // Exactly one of the two flags must be set; setting both or neither is logged as
            // critical.
            if (m_Inputs.ReleaseResource && m_Inputs.AcquireResource ||
                !m_Inputs.ReleaseResource && !m_Inputs.AcquireResource)
            {
                ErrorUtil.InsertAndTraceError(this, ReportEnumType.cLogAsCritical, null, "Invalid parameter setup on ResourceLock request. You must setup the request to either acquire or release a resource.");
                AllOkay = false;
            }

            // Checks continue after a failure so each problem is logged in one pass; the list for
            // the chosen action must be non-null and non-empty.
            if (m_Inputs.AcquireResource)
            {
                if (m_Inputs.ResourcesToAcquire != null)
                {
                    if (m_Inputs.ResourcesToAcquire.Count == 0)
                    {
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.cLogAsCritical, "Invalid parameter setup on ResourceLock request. You must specify resource(s) to acquire.", null);
                        AllOkay = false;
                    }
                }
                else
                {
                    ErrorUtil.InsertAndTraceError(this, ReportEnumType.cLogAsCritical, "Invalid parameter setup on ResourceLock request. ResourcesToAcquire parameter is null.", null);
                    AllOkay = false;
                }
            }

            if (m_Inputs.ReleaseResource)
            {
                if (m_Inputs.ResourcesToRelease != null)
                {
                    if (m_Inputs.ResourcesToRelease.Count == 0)
                    {
                        ErrorUtil.InsertAndTraceError(this, ReportEnumType.cLogAsCritical, "Invalid parameter setup on ResourceLock request. You must specify resource(s) to release.", null);
                        AllOkay = false;
                    }
                }
                else
                {
                    ErrorUtil.InsertAndTraceError(this, ReportEnumType.cLogAsCritical, "Invalid parameter setup on ResourceLock request. ResourcesToRelease parameter is null.", null);
                    AllOkay = false;
                }
            }

            return AllOkay;
        }

        public void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            // The monitor on this instance serialises changes to both handler tables with the fire
            // methods and callbacks.
            Monitor.Enter(this);
            
            if (m_CompleteEventsHashtable == null)
            {
                m_CompleteEventsHashtable = new Hashtable();
            }
            // Adding a delegate that is already present does nothing, so the Guid from its first
            // registration stays.
            if (!m_CompleteEventsHashtable.ContainsKey(handler))
            {
                m_CompleteEventsHashtable.Add(handler, guid);

                // may have a memory leak if > 200 items
                if ( m_CompleteEventsHashtable.Count > 200 )
                {
                    // Only a trace warning; the handler has already been added.
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, 
                        "ResourceLockAlgorithm.AddCompleteEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }
           
            Monitor.Exit(this);
        }

        public void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);

            // Removal is by delegate alone; the guid argument is not used.
            if (m_CompleteEventsHashtable != null)
                m_CompleteEventsHashtable.Remove(handler);

            Monitor.Exit(this);
        }

        public void FireComplete(object sender, object args)
        {
            // Checked before taking the lock; with no table yet there is nobody to notify.
            if (m_CompleteEventsHashtable == null)
                return;

            Monitor.Enter(this);
            System.Collections.IEnumerator handlerEnum = m_CompleteEventsHashtable.Keys.GetEnumerator();

            //get an array of event handlers so we can remove some of the events while iterating.  IEnumerator doesn't
            // let you remove.
            ArrayList handlerArray = new ArrayList();
            while (handlerEnum.MoveNext())
            {
                handlerArray.Add(handlerEnum.Current);
            }

            //now we get it back as an IEnumerator and just deal with using that
            handlerEnum = handlerArray.GetEnumerator();
            while (handlerEnum.MoveNext())
            {
                CompleteEventHandler handler = null;
                try
                {
                    handler = (CompleteEventHandler)(handlerEnum.Current);
                    Guid handlerGuid = (Guid)m_CompleteEventsHashtable[handler];
                    // With filtering on, only handlers registered with the current request's Guid
                    // are called; for example, a handler added with Guid A is skipped while a
                    // request with Guid B is being reported.
                    if (this.EventFilterLevel == EventFilterLevel.NONE || handlerGuid == m_Inputs.Guid)
                    {
                        // Remote targets get BeginInvoke with CompleteCallback, which ends the
                        // call and handles its failure later, outside this lock.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            // if the object been called is an object in another app domain, called asynchronously so that we don't lock-up when client is very slow or when client's application domain freeze's
                            handler.BeginInvoke(this, args, new AsyncCallback(CompleteCallback), null);
                        }
                        else
                        {
                            // Local handlers run synchronously on this thread while the lock is
                            // held.
                            handler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception from one handler is traced and the loop moves on to the next
                    // handler; the entry is removed only for a SocketException or when the cast
                    // left the handler null.
                    Agilent.Physics.Logging.PhysicsTrace.TraceException ( "ResourceLockAlgorithm.FireComplete()",  e );

                    // always remove events that have bad remote objects
                    if ( handler == null || (e is System.Net.Sockets.SocketException))
                    {
                        Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, 
                            "ResourceLockAlgorithm.FireComplete() - Client disconnected, removing from hashtable");
                        m_CompleteEventsHashtable.Remove ( handler );
                    }
                }
            }
            Monitor.Exit(this);
        }

        // callback to handle the async end event for asynchronous FireComplete calls to another app domain
        public void CompleteCallback (IAsyncResult result)
        {
            CompleteEventHandler handler = null;
            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult MethodResult =
                    (System.Runtime.Remoting.Messaging.AsyncResult)result;
                
                // AsyncDelegate is the delegate that BeginInvoke was called on, so EndInvoke
                // raises any exception the remote call threw.
                handler = (CompleteEventHandler)MethodResult.AsyncDelegate;
                handler.EndInvoke(MethodResult);
            }
            catch (Exception e)
            {
                Agilent.Physics.Logging.PhysicsTrace.TraceException ( "ResourceLockAlgorithm.CompleteCallback()",  e );
                
                // always remove events that have bad remote objects
                if ( handler == null || (e is System.Net.Sockets.SocketException))
                {
                    Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, 
                        "ResourceLockAlgorithm.CompleteCallback() - Client disconnected, removing from hashtable");
                    // Runs on a thread pool thread, so it takes the same lock as the fire and add
                    // methods before removing the entry.
                    lock (this) m_CompleteEventsHashtable.Remove ( handler );
                }
            }
        }

        public void AddPollingEventHandler(PollingEventHandler handler, Guid guid)
        {
            // Polling handlers follow the same rules as complete handlers: the same lock,
            // duplicates ignored and the first Guid kept.
            Monitor.Enter(this);
            if (m_PollingEventsHashtable == null)
            {
                m_PollingEventsHashtable = new Hashtable();
            }
            if (!m_PollingEventsHashtable.ContainsKey(handler))
            {
                m_PollingEventsHashtable.Add(handler, guid);
                // may have a memory leak if > 200 items
                if ( m_PollingEventsHashtable.Count > 200 )
                {
                    Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, 
                        "ResourceLockAlgorithm.AddPollingEventHandler() - Number of event handlers > 200, memory problems possible");
                }
            }
            
            Monitor.Exit(this);
        }

        public void RemovePollingEventHandler(PollingEventHandler handler, Guid guid)
        {
            Monitor.Enter(this);
            // Removal ignores the guid argument.
            if (m_PollingEventsHashtable != null)
                m_PollingEventsHashtable.Remove(handler);
            Monitor.Exit(this);
        }

        public void FirePolling(object sender, object args)
        {
            if (m_PollingEventsHashtable == null)
                return;

            Monitor.Enter(this);
            System.Collections.IEnumerator handlerEnum = m_PollingEventsHashtable.Keys.GetEnumerator();

            //get an array of event handlers so we can remove some of the events while iterating.  IEnumerator doesn't
            // let you remove.
            ArrayList handlerArray = new ArrayList();
            while (handlerEnum.MoveNext())
            {
                handlerArray.Add(handlerEnum.Current);
            }

            //now we get it back as an IEnumerator and just deal with using that
            handlerEnum = handlerArray.GetEnumerator();
            while (handlerEnum.MoveNext())
            {
                PollingEventHandler handler = null;
                try
                {
                    handler = (PollingEventHandler)(handlerEnum.Current);
                    Guid handlerGuid = (Guid)m_PollingEventsHashtable[handler];
                    // Same Guid filter as FireComplete, compared against the current request's
                    // Guid.
                    if (this.EventFilterLevel == EventFilterLevel.NONE || handlerGuid == m_Inputs.Guid)
                    {
                        // Remote polling targets are ended later in PollingCallback.
                        if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(handler.Target))
                        {
                            // if the object been called is an object in another app domain, called asynchronously so that we don't lock-up when client is very slow or when client's application domain freeze's
                            handler.BeginInvoke(this, args, new AsyncCallback(PollingCallback), null);
                        }
                        else
                        {
                            handler.Invoke(this, args);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Same removal rule as FireComplete: only a SocketException or a null handler
                    // removes the entry.
                    Agilent.Physics.Logging.PhysicsTrace.TraceException ( "ResourceLockAlgorithm.FirePolling()",  e );

                    // always remove events that have bad remote objects
                    if ( handler == null || (e is System.Net.Sockets.SocketException))
                    {
                        Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, 
                            "ResourceLockAlgorithm.FirePolling() - Client disconnected, removing from hashtable");
                        m_PollingEventsHashtable.Remove ( handler );
                    }
                }
            }
            Monitor.Exit(this);
        }

        // callback to handle the async end event for asynchronous FirePolling calls to another app domain
        public void PollingCallback (IAsyncResult result)
        {
            PollingEventHandler handler = null;
            try
            {
                System.Runtime.Remoting.Messaging.AsyncResult MethodResult =
                    (System.Runtime.Remoting.Messaging.AsyncResult)result;

                // Same EndInvoke path as CompleteCallback, for polling delegates.
                handler = (PollingEventHandler)MethodResult.AsyncDelegate;
                handler.EndInvoke(MethodResult);
            }
            catch (Exception e)
            {
                Agilent.Physics.Logging.PhysicsTrace.TraceException ( "ResourceLockAlgorithm.PollingCallback()",  e );

                // always remove events that have bad remote objects
                if ( handler == null || (e is System.Net.Sockets.SocketException))
                {
                    Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, 
                        "ResourceLockAlgorithm.PollingCallback() - Client disconnected, removing from hashtable");
                    // Locks like CompleteCallback, because it runs outside the FirePolling lock.
                    lock (this) m_PollingEventsHashtable.Remove ( handler );
                }
            }
        }

    }
}
