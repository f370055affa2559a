// Stand-in for the PhysicsServer host's algorithm framework: the id of the executing request, which the host
// stamps on results that carry none.
using System;
using System.Collections.Generic;

namespace Agilent.Physics
{
    public partial class PhysicsResultEventArgs
    {
        public Guid RequestID { get; private set; }

        public void SetRequestID(Guid requestID)
        {
            RequestID = requestID;
        }
    }

    public abstract partial class PhysicsAlgorithm
    {
        /// <summary>The id of the request the algorithm executes, Guid.Empty when none.</summary>
        protected Guid CurrentRequestID
        {
            get { return m_server == null ? Guid.Empty : m_server.GetRunningRequestID(m_currentAbortHandler); }
        }
    }

    public partial class PhysicsServer
    {
        /// <summary>The id of the executing request whose abort flag this is, Guid.Empty when none.</summary>
        internal Guid GetRunningRequestID(AbortHandler abortHandler)
        {
            lock (m_RunningRequests)
            {
                foreach (KeyValuePair<Guid, AbortHandler> running in m_RunningRequests)
                {
                    if (running.Value == abortHandler)
                    {
                        return running.Key;
                    }
                }
            }
            return Guid.Empty;
        }
    }
}
