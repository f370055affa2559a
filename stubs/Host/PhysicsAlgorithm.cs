// Stand-in for the PhysicsServer host's algorithm framework: IPhysicsAlgorithm, IPhysicsParameters,
// PhysicsParameters, PhysicsResultEventArgs, AbortHandler and the PhysicsAlgorithm base class that every
// request algorithm derives from.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Agilent.Physics
{
    public partial interface IPhysicsParameters
    {
        /// <summary>The requesting client's id; results are filtered on it.</summary>
        Guid Guid { get; set; }
    }

    public partial interface IPhysicsAlgorithm
    {
        void Execute(IPhysicsParameters parameters);
        void FireComplete();
        void Abort(IPhysicsParameters parameters);
        EventArgs PreviewSettings(IPhysicsParameters parameters);
    }

    /// <summary>Base of the request parameters.</summary>
    [Serializable]
    public partial class PhysicsParameters : IPhysicsParameters, ICloneable
    {
        public Guid Guid { get; set; }

        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>Base of the request results: the information (errors, warnings) collected while executing.</summary>
    [Serializable]
    public partial class PhysicsResultEventArgs : EventArgs
    {
        private PhysicsInformation[] m_ResultInformation = new PhysicsInformation[0];

        public PhysicsInformation[] ResultInformation
        {
            get { return m_ResultInformation; }
        }

        public void setInformation(PhysicsInformation[] information)
        {
            m_ResultInformation = information ?? new PhysicsInformation[0];
        }
    }

    /// <summary>Abort flag of one executing request; the server raises it on Abort.</summary>
    public class AbortHandler
    {
        private volatile bool m_AbortRequested;

        public bool abortRequested()
        {
            return m_AbortRequested;
        }

        public void RequestAbort()
        {
            m_AbortRequested = true;
        }
    }

    public abstract partial class PhysicsAlgorithm : MarshalByRefObject, IPhysicsAlgorithm
    {
        private static readonly object sm_AlgorithmLock = new object();

        protected PhysicsServer m_server;
        protected internal AbortHandler m_currentAbortHandler = new AbortHandler();
        private readonly List<PhysicsInformation> m_Information = new List<PhysicsInformation>();

        protected PhysicsAlgorithm(PhysicsServer server)
        {
            m_server = server;
            EventFilterLevel = EventFilterLevel.None;
        }

        /// <summary>Which registered clients receive this algorithm's events.</summary>
        public EventFilterLevel EventFilterLevel { get; set; }

        /// <summary>True when the request must run alone.</summary>
        public virtual bool ExclusiveExecution
        {
            get { return false; }
        }

        public virtual void Execute(IPhysicsParameters parameters)
        {
        }

        /// <summary>Sends the result of the last Execute to the registered clients.</summary>
        public virtual void FireComplete()
        {
        }

        public virtual void Abort(IPhysicsParameters parameters)
        {
            m_server.AbortParameter(parameters);
        }

        /// <summary>Tells the host that the client's abort of its request was taken.</summary>
        protected void FireAbort(IPhysicsParameters parameters)
        {
            m_server.OnRequestAborted(this, parameters);
        }

        /// <summary>Predicts the settings of a request without executing it, under the algorithm lock.</summary>
        public EventArgs PreviewSettings(IPhysicsParameters parameters)
        {
            using (Lock())
            {
                ClearErrorInfo();
                return LockedPreviewSettings(parameters);
            }
        }

        protected virtual EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
        {
            return null;
        }

        public virtual int GetQueueID(IPhysicsParameters parameters)
        {
            return 0;
        }

        public virtual IList<int> GetQueueIdSet()
        {
            return new List<int> { 0 };
        }

        public void insertError(ReportEnumType reportType, string message)
        {
            lock (m_Information)
            {
                m_Information.Add(new PhysicsInformation(reportType, InformationType.ErrorInformation, message));
            }
        }

        public void insertWarning(ReportEnumType reportType, string message)
        {
            lock (m_Information)
            {
                m_Information.Add(new PhysicsInformation(reportType, InformationType.WarningInformation, message));
            }
        }

        /// <summary>Returns the information collected since the current request began.</summary>
        public PhysicsInformation[] RetrieveErrorInfo()
        {
            lock (m_Information)
            {
                return m_Information.ToArray();
            }
        }

        /// <summary>Clears the information; the server calls it as each request begins.</summary>
        public void ClearErrorInfo()
        {
            lock (m_Information)
            {
                m_Information.Clear();
            }
        }

        /// <summary>Takes the lock that serializes request execution with hardware changes.</summary>
        public static IDisposable Lock()
        {
            return new AlgorithmLock();
        }

        private sealed class AlgorithmLock : IDisposable
        {
            private bool m_Held;

            public AlgorithmLock()
            {
                Monitor.Enter(sm_AlgorithmLock);
                m_Held = true;
            }

            public void Dispose()
            {
                if (m_Held)
                {
                    m_Held = false;
                    Monitor.Exit(sm_AlgorithmLock);
                }
            }
        }
    }
}
