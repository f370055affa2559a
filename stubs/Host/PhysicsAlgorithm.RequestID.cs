// Stand-in for the PhysicsServer host's request id: the id of the request an algorithm executes, and the
// request id a result carries, which the algorithms set to the current one when it has none.
using System;
using System.Collections.Generic;

namespace Agilent.Physics
{
    public abstract partial class PhysicsAlgorithm
    {
        /// <summary>Id of the request executing, Guid.Empty when none is.</summary>
        public Guid CurrentRequestID
        {
            get { return m_server.GetRequestID(m_currentAbortHandler); }
        }
    }

    public partial class PhysicsResultEventArgs
    {
        private Guid m_RequestID;

        public Guid RequestID
        {
            get { return m_RequestID; }
        }

        public void SetRequestID(Guid requestID)
        {
            m_RequestID = requestID;
        }
    }

    public partial class PhysicsServer
    {
        /// <summary>The id (the parameters' guid) of the running request with the abort handler.</summary>
        internal Guid GetRequestID(AbortHandler abortHandler)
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
