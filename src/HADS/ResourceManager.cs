using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

using Agilent.Physics.Logging;
using Agilent.SAPhysics;
using Agilent.SAPhysics.ResourceLock;

namespace HADS
{
    /// <summary>
    /// Resource Manager keeps track of all the resources available and all clients that have currently locked resources.
    /// </summary>
    public sealed class ResourceManager
    {
        static object m_SyncRoot = new Object();
        static volatile ResourceManager m_Instance;

        CaptureManager m_CaptureManager;
        /// <summary>
        /// Maps each locked resource to the handle holding it. One handle may hold several
        /// resources.
        /// </summary>
        Dictionary<ResourcesToAcquireEnum, Guid> m_ResourceTable;
        /// <summary>
        /// Same keys as m_ResourceTable, mapped to the holder's request Guid. Both tables are
        /// always added to and removed from in pairs, and the m_PollingTable[resource] reads below
        /// depend on that.
        /// </summary>
        Dictionary<ResourcesToAcquireEnum, Guid> m_PollingTable;
        /// <summary>
        /// Maps each client's PollingEventHandler to its request Guid. An owner whose request Guid
        /// is no longer a value here counts as gone.
        /// </summary>
        Hashtable m_ClientCallbacks;

        #region Constructor
        /// <summary>
        /// Gets the only instance of the resource management system
        /// </summary>
        public static ResourceManager Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    lock (m_SyncRoot)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new ResourceManager();
                        }
                    }
                }

                return m_Instance;
            }
        }

        private ResourceManager()
        {
            m_ResourceTable = new Dictionary<ResourcesToAcquireEnum, Guid>();
            m_PollingTable = new Dictionary<ResourcesToAcquireEnum, Guid>();
            m_ClientCallbacks = new Hashtable();

            // Shares the capture singleton so that releasing a handle also frees the captures made
            // under it.
            m_CaptureManager = CaptureManager.Instance;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Acquires the lock on all of the requested resources. This method must succeed in acquiring all resources
        /// in the request before it will grant the lock. When the method is successful it will grant the lock on all
        /// of the resources. If the method is not successful in acquiring all of the requested resources it will send
        /// out polling events to see if any of the current resource lock owners are still available. If any of the
        /// current resource lock owners are not available they are forcibly taken away by this method and their respective
        /// Guids are added to the list of ResourceHandlesToRelease.
        /// </summary>
        /// <param name="resources">The resources to lock</param>
        /// <param name="callbackListing">A Hashtable that contains a key value pair for each client: PollingEventHandler, request Guid</param>
        /// <param name="requestGuid">Guid of this request</param>
        /// <returns>Returns the resource handle if successful, Guid.Empty otherwise.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Guid AcquireResource(List<ResourcesToAcquireEnum> resources, Hashtable callbackListing, Guid requestGuid)
        {
            // Synchronized locks on this instance, so every synchronized member is serialized
            // together and polling callbacks run while that lock is held. Guid.Empty is the
            // failure result, and a granted lock always gets a fresh handle.
            Guid resourceHandle = Guid.Empty;
            List<Guid> resourceHandlesToRelease = new List<Guid>();
            List<ResourcesToAcquireEnum> resourcesToRemove = new List<ResourcesToAcquireEnum>();
            bool success = true;

            if (resources == null || resources.Count == 0)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "ResourceManager.AcquireResource() - Incoming list of resources is either null or empty");
                return Guid.Empty;
            }

            if (callbackListing == null)
            {
                PhysicsTrace.Trace(TraceEventType.Error, "ResourceManager.AcquireResource() - Incoming list of client callbacks is null. Did you forget to register a PollingEventHandler with the ResourceLock request?");
                return Guid.Empty;
            }

            // The caller's table is kept by reference. FirePolling's removals show up in it, and
            // IsResourceAvailable polls against the table from the latest acquire.
            m_ClientCallbacks = callbackListing;

            //First find if any resource lock owners are available or not
            for (int j = 0; j < resources.Count; j++)
            {
                Dictionary<ResourcesToAcquireEnum, Guid>.Enumerator enumerator = m_ResourceTable.GetEnumerator();

                while (enumerator.MoveNext() == true)
                {
                    ResourcesToAcquireEnum resource = enumerator.Current.Key;
                    Guid currentResourceHandle = enumerator.Current.Value;
                    Guid currentRequestGuid = m_PollingTable[resource];

                    // No handle is excluded here: a resource held under any still-registered
                    // request denies the request, even if the same client holds it.
                    if (resources[j] == resource) //Match the Incoming list of Resources to the Current List of Resources
                    {
                        // Polling first can drop a disconnected client from m_ClientCallbacks,
                        // which the check below then sees.
                        FirePolling(currentRequestGuid);

                        //If Client No Longer has Callback Records then remove it from current Resource Management System
                        if (!m_ClientCallbacks.ContainsValue(currentRequestGuid))
                        {
                            resourcesToRemove.Add(resource);
                            resourceHandlesToRelease.Add(currentResourceHandle);
                        }
                        else //If Client Still has Callback Records then deny this latest request and move on
                        {
                            success = false;
                            // Leaves only the scan for this resource. Later requested resources
                            // are still polled, and their stale owners are still released.
                            break;
                        }
                    }
                }
            }

            // Stale owners are cleared and their captures freed even when the request is denied.
            for (int i = 0; i < resourcesToRemove.Count; i++)
            {
                m_ResourceTable.Remove(resourcesToRemove[i]);
                m_PollingTable.Remove(resourcesToRemove[i]);
            }

            m_CaptureManager.RemoveCapture(resourceHandlesToRelease);

            //Now that the availability of the resources can be guaranteed, go ahead
            //and lock the resources.
            if (success == true)
            {
                // Draws again until the handle is not already in use, so a handle always names
                // exactly one lock set.
                do
                {
                    resourceHandle = Guid.NewGuid();
                }
                while (m_ResourceTable.ContainsValue(resourceHandle) == true);

                for (int i = 0; i < resources.Count; i++)
                {
                    // A resource listed twice in the request makes Add throw ArgumentException
                    // after the first copy has been added.
                    m_ResourceTable.Add(resources[i], resourceHandle);
                    m_PollingTable.Add(resources[i], requestGuid);
                }
            }

            return resourceHandle;
        }

        /// <summary>
        /// Releases the locks on all resources held by the given resource handles. Nothing is released
        /// unless every handle currently holds a lock.
        /// </summary>
        /// <param name="resourceHandles">The resource handles whose locks are released</param>
        /// <returns>Returns true if the resources are released and false if a handle holds no lock.</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool ReleaseResource(List<Guid> resourceHandles)
        {
            List<ResourcesToAcquireEnum> resources = new List<ResourcesToAcquireEnum>();
            bool success = true;

            if (resourceHandles == null || resourceHandles.Count == 0)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "ResourceManager.ReleaseResource() - Incoming list of resource handles is either null or empty");
                return false;
            }

            // All-or-nothing: the first handle that holds no lock stops the check, and nothing is
            // released. A handle listed twice collects its resources twice, and the extra Remove
            // calls find nothing.
            for (int i = 0; i < resourceHandles.Count; i++)
            {
                if (m_ResourceTable.ContainsValue(resourceHandles[i]) == true)
                {
                    Dictionary<ResourcesToAcquireEnum, Guid>.Enumerator enumerator = m_ResourceTable.GetEnumerator();

                    while (enumerator.MoveNext() == true)
                    {
                        ResourcesToAcquireEnum resource = enumerator.Current.Key;
                        Guid currentResourceHandle = enumerator.Current.Value;

                        if (resourceHandles[i] == currentResourceHandle)
                        {
                            resources.Add(resource);
                        }
                    }
                }
                else
                {
                    success = false;
                    break;
                }
            }

            if (success == true)
            {
                for (int i = 0; i < resources.Count; i++)
                {
                    m_ResourceTable.Remove(resources[i]);
                    m_PollingTable.Remove(resources[i]);
                }

                //Callback to ResourceManager within Capture Management to remove any captures associated to the resourceHandles
                m_CaptureManager.RemoveCapture(resourceHandles);
            }

            return success;
        }

        /// <summary>
        /// Checks to see if the single resource is currently available. This method will query
        /// all current clients to determine if any are no longer available and will clear them out if so. If the
        /// only current resource owner is the client in question then the result of this method will still be true.
        /// </summary>
        /// <param name="resource">The resource to query</param>
        /// <returns></returns>
        public bool IsResourceAvailable(ResourcesToAcquireEnum resource, Guid resourceHandle)
        {
            List<ResourcesToAcquireEnum> resources = new List<ResourcesToAcquireEnum>();

            resources.Add(resource);

            return IsResourceAvailable(resources, resourceHandle);
        }

        /// <summary>
        /// Checks to see if the resource list is currently available. This method will query
        /// all current clients to determine if any are no longer available and will clear them out if so. If the
        /// only current resource owner is the client in question then the result of this method will still be true.
        /// </summary>
        /// <param name="resources">The resources to query</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsResourceAvailable(List<ResourcesToAcquireEnum> resources, Guid resourceHandle)
        {
            List<Guid> resourceHandlesToRelease = new List<Guid>();
            List<ResourcesToAcquireEnum> resourcesToRemove = new List<ResourcesToAcquireEnum>();
            bool success = true;

            //First find if any resource lock owners are available or not
            for (int j = 0; j < resources.Count; j++)
            {
                Dictionary<ResourcesToAcquireEnum, Guid>.Enumerator enumerator = m_ResourceTable.GetEnumerator();

                while (enumerator.MoveNext() == true)
                {
                    ResourcesToAcquireEnum resource = enumerator.Current.Key;
                    Guid currentResourceHandle = enumerator.Current.Value;
                    Guid currentRequestGuid = m_PollingTable[resource];

                    // Resources held by resourceHandle itself are skipped, so a caller asking
                    // about its own locks gets true.
                    if (resources[j] == resource && resourceHandle != currentResourceHandle) //Match the Incoming list of Resources to the Current List of Resources
                    {
                        FirePolling(currentRequestGuid);

                        //If Client No Longer has Callback Records then remove it from current Resource Management System
                        if (!m_ClientCallbacks.ContainsValue(currentRequestGuid))
                        {
                            resourceHandlesToRelease.Add(currentResourceHandle);
                            resourcesToRemove.Add(resource);
                        }
                        else //If Client Still has Callback Records then deny this latest request and move on
                        {
                            success = false;
                            break;
                        }
                    }
                }
            }

            for (int i = 0; i < resourcesToRemove.Count; i++)
            {
                m_ResourceTable.Remove(resourcesToRemove[i]);
                m_PollingTable.Remove(resourcesToRemove[i]);
            }

            // As in AcquireResource, stale owners are released even when the answer is false.
            m_CaptureManager.RemoveCapture(resourceHandlesToRelease);

            return success;
        }

        /// <summary>
        /// Checks to see if the single resource handle matches the single resource handle given.
        /// </summary>
        /// <param name="resource">The resource to query</param>
        /// <returns></returns>
        public bool IsResourceLockedByThisHandle(ResourcesToAcquireEnum resource, Guid resourceHandle)
        {
            List<ResourcesToAcquireEnum> resources = new List<ResourcesToAcquireEnum>();

            resources.Add(resource);

            return IsResourceLockedByThisHandle(resources, resourceHandle);
        }

        /// <summary>
        /// Checks to see if the resources in the list match the single resource handle given.
        /// </summary>
        /// <param name="resources">The resources to query</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsResourceLockedByThisHandle(List<ResourcesToAcquireEnum> resources, Guid resourceHandle)
        {
            bool result = false;

            if (resources == null || resources.Count == 0)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "ResourceManager.IsResourceLockedByThisHandle() - Incoming list of resources is either null or empty");
                return false;
            }

            // The result is true only if every listed resource is held by resourceHandle; the
            // first miss ends the search.
            for (int i = 0; i < resources.Count; i++)
            {
                result = false;

                Dictionary<ResourcesToAcquireEnum, Guid>.Enumerator enumerator = m_ResourceTable.GetEnumerator();

                while (enumerator.MoveNext() == true)
                {
                    ResourcesToAcquireEnum resource = enumerator.Current.Key;
                    Guid currentResourceHandle = enumerator.Current.Value;

                    if (resources[i] == resource && resourceHandle == currentResourceHandle) //Match the Incoming list of Resources to the Current List of Resources
                    {
                        result = true;
                        break;
                    }
                }

                if (result == false)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns all the resources that are associated with a provided resource handle
        /// </summary>
        /// <param name="resourceHandle">ID that is matched upon for all resources to find</param>
        /// <returns>List of resources that where matched to a given resourceHandle</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<ResourcesToAcquireEnum> GetResourceFromHandle(Guid resourceHandle)
        {
            List<ResourcesToAcquireEnum> resources = new List<ResourcesToAcquireEnum>();
            if (m_ResourceTable.ContainsValue(resourceHandle) == true)
            {
                Dictionary<ResourcesToAcquireEnum, Guid>.Enumerator enumerator = m_ResourceTable.GetEnumerator();

                while (enumerator.MoveNext() == true)
                {
                    ResourcesToAcquireEnum resource = enumerator.Current.Key;
                    Guid currentResourceHandle = enumerator.Current.Value;

                    if (resourceHandle == currentResourceHandle)
                    {
                        resources.Add(resource);
                    }
                }
            }
            else
            {
                // The result is null, not an empty list, when the handle holds nothing.
                resources = null;
            }

            return resources;
        }

        /// <summary>
        /// Returns the (first) resourceHandle associated with a provided resource
        /// </summary>
        /// <param name="resource">ID that is matched upon for the single resourceHandle to find</param>
        /// <returns>resourceHandle that was matched to a given resource (if no match, returns Guid.Empty)</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Guid GetHandleFromResource(ResourcesToAcquireEnum resource)
        {
            // Dictionary keys are unique, so at most one handle matches. Guid.Empty means the
            // resource is not locked.
            var resourceHandle = Guid.Empty;
            var resources = m_ResourceTable.GetEnumerator();

            while (resources.MoveNext() == true)
            {
                var currentResource = resources.Current.Key;
                var currentHandle = resources.Current.Value;

                if (resource == currentResource)
                {
                    resourceHandle = currentHandle;
                    break;
                }
            }

            return resourceHandle;
        }
        #endregion Public methods

        #region Private methods

        private void FirePolling(Guid currentRequestGuid)
        {
            IEnumerator ienum = m_ClientCallbacks.Keys.GetEnumerator();

            // The keys order may change after an element has been removed
            // It has to copy to another data object first
            ArrayList clientSnapshot = new ArrayList();

            // Copying the keys first lets a handler be removed in the catch below without
            // invalidating a live Hashtable enumerator.
            while (ienum.MoveNext())
                clientSnapshot.Add(ienum.Current);

            ienum = clientSnapshot.GetEnumerator();

            while (ienum.MoveNext())
            {
                PollingEventHandler callbackHandler = null;

                try
                {
                    callbackHandler = (PollingEventHandler)ienum.Current;

                    Guid clientRequestGuid = (Guid)m_ClientCallbacks[callbackHandler];

                    if (currentRequestGuid == clientRequestGuid)
                    {
                        // Only handlers registered under the owner's request Guid are invoked,
                        // with a null sender and null args.
                        callbackHandler.Invoke(null, null);
                    }
                }
                catch (Exception ex)
                {
                    // Other exceptions are only logged. The client stays registered, and its owner
                    // is treated as still present.
                    PhysicsTrace.TraceException("ResourceManager.FirePolling()", ex);

                    //if the connection is lost, firing the event will throw an exception, so we should catch it and
                    //remove the client that was dropped
                    if (callbackHandler == null || ex is SocketException)
                    {
                        // A handler that threw SocketException is removed here. The callers'
                        // ContainsValue check then treats its owner as gone and frees its
                        // resources.
                        PhysicsTrace.Trace(TraceEventType.Critical, "ResourceManager.FirePolling() - Client has disconnected, releasing resources");

                        // The element has to be removed right away
                        m_ClientCallbacks.Remove(callbackHandler);
                    }
                }
            }
        }
        #endregion Private methods
    }
}
