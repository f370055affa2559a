/*
 * Holds the physics algorithm lock for the lifetime of an instance and tells clients through the
 * status reporter that hardware discovery has started or ended. The constructor takes the lock and
 * then queues a set notification, and Dispose releases the lock and then queues a clear.
 * Notifications are chained on one shared task so that they run in order.
 */
using System;
using Agilent.ObtPhysics;
using Agilent.Physics;
using System.Threading.Tasks;

namespace Agilent.ObtPhysics.HotPlug
{
    /// <summary>
    /// RAII class to lock the algorithm while hotplug - sends updates data
    /// </summary>
    internal class PhysicsHotplugLock : IDisposable
    {
        public static bool Startup
        {
            get { return sm_Startup; }
            set { sm_Startup = value; }
        }

        /// <summary>
        /// locks the algortihm from use using a lock.
        /// </summary>
        public PhysicsHotplugLock()
        {
            m_AlgorithmLock = PhysicsAlgorithm.Lock();
            NotifyClients(true);
        }

        private static StatusReporter sm_StatusReporter = StatusReporter.Instance;
        private static readonly object sm_NotificationLock = new object();
        private static Task sm_Notification = Task.FromResult(0);
        private IDisposable m_AlgorithmLock;
        private static bool sm_Startup = true;
        /// <summary>
        /// Makes Dispose run once, so the lock is released and the clear is queued at most once.
        /// </summary>
        private bool is_disposed = false;

        public void Dispose()
        {
            if (!is_disposed)
            {
                m_AlgorithmLock.Dispose();
                m_AlgorithmLock = null;

                NotifyClients(false);
                is_disposed = true;
            }
        }

        ~PhysicsHotplugLock()
        {
            Dispose();
        }

        private void NotifyClients(bool start)
        {
            // While Startup is true nothing is queued, so a lock taken during startup and disposed
            // after it queues only a clear.
            if(sm_Startup) return;

            // each notification runs after the one before, so a clear never overtakes its set
            lock (sm_NotificationLock) sm_Notification = sm_Notification.ContinueWith((Task previous, object state) =>
            {
                bool starting = (bool)state;
                // Reporter exceptions are swallowed so that the shared notification task never
                // ends faulted.
                try
                {
                    if (starting)
                        sm_StatusReporter.SetDiscoveringHardware();
                    else
                        sm_StatusReporter.ClearDiscoveringHardware();
                }
                catch(Exception) { }
            },
            start);
        }
    }
}
