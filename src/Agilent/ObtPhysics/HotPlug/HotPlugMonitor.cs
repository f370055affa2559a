using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Agilent.ObtPhysics.HotPlug
{
	/// <summary>
	/// Monitors for devices that are plugged in but have not been claimed yet and will report events to the proxy.
	/// </summary>
    internal class HotPlugMonitor
    {
        /// <summary>
        /// Just a generic static object that we can use to make synchronized calls.
        /// </summary>
        static object m_SyncRoot = new Object();
		
        /// <summary>
        /// Each Set wakes the monitor thread once. The event then resets itself, so a Set that
        /// arrives while the thread is busy is kept until the next wait.
        /// </summary>
        AutoResetEvent m_UpdateDoorbell;
        EventWaitHandle[] m_WaitHandles;
        Queue<IHardwareUpdate> m_UpdateQueue;
        TimeSpan m_UpdateTimeout = TimeSpan.FromMilliseconds(100.0);
        Thread m_MonitorThread;
        bool m_Shutdown;
        USBMonitor m_USBMonitor = new USBMonitor();
        MpaProxy m_MpaProxy;
		/// <summary>
		/// One delegate instance is kept so Init subscribes and Shutdown unsubscribes the same
		/// object.
		/// </summary>
		Action<IHardwareUpdate> m_update;

        public HotPlugMonitor(MpaProxy mpaProxy)
        {
            m_MpaProxy = mpaProxy;
			m_update = new Action<IHardwareUpdate>(Update);
            m_UpdateDoorbell = new AutoResetEvent(false);
            m_WaitHandles = new EventWaitHandle[] { m_UpdateDoorbell };
            m_UpdateQueue = new Queue<IHardwareUpdate>();
            m_Shutdown = false;
        }

        /// <summary>
        /// The finalizer reaches Shutdown, so Shutdown has to cope with a thread that was never
        /// started.
        /// </summary>
        ~HotPlugMonitor()
        {
            Shutdown();
        }

        public bool Init()
        {
            if (!m_USBMonitor.Init())
            {
                return false;
            }
            // The handler is subscribed only after the USB monitor initialises. On failure no
            // thread starts and Init returns false.
            m_USBMonitor.HardwareDetected += m_update;

            PhysicsHotplugLock.Startup = true;

            m_Shutdown = false;
            m_MonitorThread = new Thread(run);
            m_MonitorThread.Start();
            return true;
        }

        public void Shutdown()
        {
            // The flag is set before the doorbell rings, so the woken thread exits instead of
            // pumping the queue.
            m_Shutdown = true;
            NotifyThread();
            if (m_MonitorThread != null)
            {
                // The wait is capped at 10 seconds. run marks the thread as background, so a
                // thread still blocked there does not keep the process alive.
                m_MonitorThread.Join(new TimeSpan(0, 0, 10));
                m_MonitorThread = null;
            }

            if (m_USBMonitor != null)
            {
                m_USBMonitor.HardwareDetected -= m_update;
                m_USBMonitor.ShutDown();
                m_USBMonitor = null;
            }
        }

        /// <summary>
        /// This is called by the measurement when it initializes - we use it to unblock hotplug
        /// for other measurements and claim the Hardware for this measurement.  This synchronous
        /// method also ensures that the device has actually been selected before returning.
        /// </summary>
        /// <param name="usbID"></param>
        /// <param name="serialNumber"></param>
        public void SelectAndRefreshDevices(uint usbID, string serialNumber)
        {
            lock (m_MpaProxy.SyncLock)
            {
                m_MpaProxy.SetDeviceToProxy(usbID, serialNumber);

                // proxy ref count will prevent disconnects in this measurement until
                // measurement comes down again.
                foreach (var entry in m_USBMonitor.CurrentDevices)
                {
                    // this will just push the device to the proxy, since the device is non-NULL (SelectDevice blocks until it's non-NULL, which is 
                    // why we had to lock ourselves above).
                    m_MpaProxy.HotPlugAdd(entry.HwID, entry.SerialNumber);
                }
            }
        }

        public void Update(IHardwareUpdate update)
        {
            Update(new IHardwareUpdate[] { update });
        }

        public void Update(IEnumerable<IHardwareUpdate> updates)
        {
            // Callers and the monitor thread both use the queue, so every enqueue and dequeue
            // happens under this lock.
            lock (m_UpdateQueue)
            {
                foreach (var update in updates)
                {
                    m_UpdateQueue.Enqueue(update);
                }
            }
            NotifyThread();
        }

        private void NotifyThread()
        {
            lock (m_UpdateDoorbell)
            {
                // Set() doesn't actually signal unless the object is unsignalled
                m_UpdateDoorbell.Set();
            }
        }

        /// <summary>
        /// The update thread polls for shutdown and updates, and will wake up on one of them.
        /// </summary>
        private void run()
        {
            Thread.CurrentThread.Name = "Hotplug Monitor Thread";
            Thread.CurrentThread.IsBackground = true;

            while (!m_Shutdown)
            {
                WaitHandle.WaitAll(m_WaitHandles);
                if (m_Shutdown)
                    break;
                var updates = PumpQueue();
                // An Update call with no items still rings the doorbell, so an empty batch is
                // skipped.
                if (updates.Count != 0)
                    UpdateProxies(updates);
            }
        }

        /// <summary>
        /// This coalesces the incoming device updates into groups.
        /// </summary>
        /// <returns></returns>
        private ICollection<IHardwareUpdate> PumpQueue()
        {
            // I'm adding capacity here as a guess since we don't need to dispatch a group item until
            // we've gotten at least one WaitOne timeout, 100ms (which is a long time)
            List<IHardwareUpdate> cumulative = new List<IHardwareUpdate>(m_UpdateQueue.Count);

            // This keeps draining while new updates arrive within 100 ms of each other, so a burst
            // becomes one batch. For example, updates at 0, 50 and 120 ms come back as one batch
            // at about 220 ms.
            do
            {
                lock (m_UpdateQueue)
                {
                    while (m_UpdateQueue.Count != 0)
                        cumulative.Add(m_UpdateQueue.Dequeue());
                }

                // now wait for more updates - if none come in TimeSpan interval then exit loop
            } while (m_UpdateDoorbell.WaitOne(m_UpdateTimeout));

            return cumulative;
        }

        private void UpdateProxies(ICollection<IHardwareUpdate> updates)
        {
            foreach (var update in updates)
            {
                // Update types other than Connect and Disconnect are ignored.
                if (update.Type == UpdateType.Connect)
                {
                    m_MpaProxy.HotPlugAdd(update.HwInfo.HwID, update.HwInfo.SerialNumber);
                }
                else if (update.Type == UpdateType.Disconnect)
                {
                    m_MpaProxy.HotPlugRemove(update.HwInfo.HwID, update.HwInfo.SerialNumber);
                }
            }
        }
    }
}
