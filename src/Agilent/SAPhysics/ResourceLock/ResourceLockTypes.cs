/*
 * Describes resource lock requests and their outcome. ResourceLockParameters names resources to
 * acquire or lock handles (Guids) to release, and CompleteEventArgs reports what was acquired
 * under which handle, what was released and what failed, each filled through its own Set method.
 * Clients register per Guid for a Complete event and a Polling event. CompleteEventArgs and
 * CompleteEventHandler share their names with types in other SAPhysics namespaces but are distinct
 * types, so code using several must qualify them.
 */
using System;
using System.Collections.Generic;
using Agilent.Physics;

namespace Agilent.SAPhysics.ResourceLock
{
    /// <summary>Hardware resources a client can lock.</summary>
    public enum ResourcesToAcquireEnum
    {
        HadsHW,
        ListSequence,
        /// <summary>
        /// RFPath and AmplitudeSourceLock are aliases with ListSequence's value 1, so a request for
        /// either asks for the same value as ListSequence, and ToString on that value may give any
        /// of the three names.
        /// </summary>
        RFPath = ListSequence,
        AmplitudeSourceLock = ListSequence,
        /// <summary>
        /// After the aliases, CRFSource follows value 1 and so is 2; Source is 3,
        /// DigitizerSegmentedMemory 4 and DigitizerWidebandIF 5.
        /// </summary>
        CRFSource,
        Source,
        DigitizerSegmentedMemory,
        DigitizerWidebandIF
    }

    /// <summary>Asks a resource owner whether it is still there.</summary>
    public delegate void PollingEventHandler(object sender, object args);

    /// <summary>Either acquires the resources to acquire or releases the locks of the resource handles to release.</summary>
    [Serializable]
    public partial class ResourceLockParameters : PhysicsParameters
    {
        public bool AcquireResource { get; set; }

        public bool ReleaseResource { get; set; }

        public List<ResourcesToAcquireEnum> ResourcesToAcquire { get; set; }

        public List<Guid> ResourcesToRelease { get; set; }
    }

    [Serializable]
    public partial class CompleteEventArgs : PhysicsResultEventArgs
    {
        private bool m_SuccessfulAcquire;
        private Guid m_ResourcesAcquiredHandle;
        private List<ResourcesToAcquireEnum> m_FailedToAcquire;
        private bool m_SuccessfulRelease;
        /// <summary>
        /// The key is a List, which compares by reference, so a lookup with a new list holding the
        /// same members finds nothing; read the entries by iterating instead.
        /// </summary>
        private Dictionary<List<ResourcesToAcquireEnum>, Guid> m_ResourcesReleased;
        private List<Guid> m_FailedToRelease;

        public bool SuccessfulAcquire
        {
            get { return m_SuccessfulAcquire; }
        }

        /// <summary>The handle that holds the acquired resources.</summary>
        public Guid ResourcesAcquiredHandle
        {
            get { return m_ResourcesAcquiredHandle; }
        }

        /// <summary>
        /// Like the other list and dictionary results, this stays null until its Set method runs,
        /// and the getter hands out the stored object itself, so changes made through it show in
        /// these args.
        /// </summary>
        public List<ResourcesToAcquireEnum> FailedToAcquire
        {
            get { return m_FailedToAcquire; }
        }

        public bool SuccessfulRelease
        {
            get { return m_SuccessfulRelease; }
        }

        /// <summary>The resources released, with the handle that held them.</summary>
        public Dictionary<List<ResourcesToAcquireEnum>, Guid> ResourcesReleased
        {
            get { return m_ResourcesReleased; }
        }

        public List<Guid> FailedToRelease
        {
            get { return m_FailedToRelease; }
        }

        public void SetSuccessfulAcquire(bool successfulAcquire)
        {
            m_SuccessfulAcquire = successfulAcquire;
        }

        public void SetResourcesAcquiredHandle(Guid resourcesAcquiredHandle)
        {
            m_ResourcesAcquiredHandle = resourcesAcquiredHandle;
        }

        public void SetFailedToAcquire(List<ResourcesToAcquireEnum> failedToAcquire)
        {
            m_FailedToAcquire = failedToAcquire;
        }

        public void SetSuccessfulRelease(bool successfulRelease)
        {
            m_SuccessfulRelease = successfulRelease;
        }

        public void SetResourcesReleased(Dictionary<List<ResourcesToAcquireEnum>, Guid> resourcesReleased)
        {
            m_ResourcesReleased = resourcesReleased;
        }

        public void SetFailedToRelease(List<Guid> failedToRelease)
        {
            m_FailedToRelease = failedToRelease;
        }
    }

    public delegate void CompleteEventHandler(object sender, object args);

    public interface IResourceLockEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void AddPollingEventHandler(PollingEventHandler handler, Guid guid);
        void RemovePollingEventHandler(PollingEventHandler handler, Guid guid);
    }

    /// <summary>A client's ResourceLock request.</summary>
    public partial class ResourceLockRequest
    {
    }
}
