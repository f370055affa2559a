using System;
using System.Collections.Generic;

using Agilent.Physics.Logging;
using Agilent.SAPhysics;
using Agilent.SAPhysics.CapturePlayback;
using Agilent.SAPhysics.ResourceLock;
using Agilent.ObtPhysics;
using System.Net.Sockets;

namespace HADS
{
    /// <summary>
    /// Holds three tables of capture records, all keyed by CaptureID. A segment or settings record
    /// is meant to exist only alongside a capture record, and each removal path clears all three.
    /// </summary>
    public sealed class CaptureManager
    {
        #region Constructor

        /// <summary>
        /// Guards only the creation of the single instance; the three dictionaries are not locked
        /// by this class.
        /// </summary>
        static object m_SyncRoot = new Object();
        /// <summary>
        /// volatile so that a thread reading outside the lock never sees a reference to a partly
        /// built instance in the double-checked read below.
        /// </summary>
        static volatile CaptureManager m_Instance;

        private Dictionary<Guid, Capture> m_CaptureManager;
        private Dictionary<Guid, object> m_CaptureSegmentManager;
        private Dictionary<Guid, object> m_CaptureSettingsManager;

        public IPimReceiver Receiver
        {
            get; set;
        }

        /// <summary>
        /// Gets the only instance of the capture management system.
        /// </summary>
        public static CaptureManager Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    lock (m_SyncRoot)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new CaptureManager();
                        }
                    }
                }

                return m_Instance;
            }
        }

        private CaptureManager()
        {
            m_CaptureManager = new Dictionary<Guid, Capture>();
            m_CaptureSegmentManager = new Dictionary<Guid, object>();
            m_CaptureSettingsManager = new Dictionary<Guid, object>();
        }
        #endregion
        /// <summary>
        /// Binds to the Hardware Manager object.
        /// </summary>
        public void Bind(HardwareManager hwMgr)
        {
            // Must run before any capture that holds memory is removed, since removal frees the
            // segment through Receiver.
            Receiver = hwMgr.GetReceiver();

        }

        /// <summary>
        /// Adds a capture into the Capture Management system without any capture memory allocated to it.
        /// </summary>
        /// <param name="capture"></param>
        /// <returns></returns>
        public bool AddCapture(Capture capture)
        {
            bool result = true;

            try
            {
                Guid captureID = capture.CaptureID;
                // An existing record with the same CaptureID is replaced, not rejected. A null
                // capture throws here, and the method then returns false.
                m_CaptureManager[captureID] = capture;
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Adds a capture into the Capture Management system with capture memory.
        /// </summary>
        /// <param name="capture">Reference to Capture object</param>
        /// <param name="captureSegment">Reference to capture memory</param>
        /// <returns></returns>
        public bool AddCapture(Capture capture, object captureSegment)
        {
            bool result = true;

            try
            {
                //Add records for the capture and its capture memory

                Guid captureID = capture.CaptureID;

                m_CaptureManager[captureID] = capture;

                m_CaptureSegmentManager[captureID] = captureSegment;
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Adds the settings used to create the capture into the Capture Management system.
        /// </summary>
        /// <param name="captureID">Guid of the capture .</param>
        /// <param name="captureSettings">Reference to the settings used to create the capture.</param>
        /// <returns></returns>
        public bool AddCaptureSettings(Guid captureID, object captureSettings)
        {
            bool result = true;

            try
            {
                // Settings are stored only for a capture already recorded; for an unknown ID the
                // result is false.
                if (FindCapture(captureID) == null)
                {
                    result = false;
                }
                else
                {
                    m_CaptureSettingsManager[captureID] = captureSettings;
                }
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Removes all records in the Capture Management system associated with the capture.
        /// </summary>
        /// <param name="captureID"></param>
        /// <returns></returns>
        public bool RemoveCapture(Guid captureID)
        {
            // true means a capture record existed. Segment and settings records are cleared even
            // when it did not.
            bool result = false;

            try
            {
                if (m_CaptureManager.ContainsKey(captureID) == true)
                {
                    m_CaptureManager.Remove(captureID);
                    result = true;
                }

                if (m_CaptureSegmentManager.ContainsKey(captureID) == true)
                {
                    // With no Receiver bound this throws. The method then returns false, the
                    // capture record is already gone, and the segment and settings records stay.
                    Receiver.FreeCaptureMemorySegment(m_CaptureSegmentManager[captureID]);
                    m_CaptureSegmentManager.Remove(captureID);
                }

                if (m_CaptureSettingsManager.ContainsKey(captureID) == true)
                {
                    m_CaptureSettingsManager.Remove(captureID);
                }
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Removes every capture whose ResourceHandle is in the list and frees its memory. Nothing
        /// here catches exceptions, so failures reach ResourceManager. An empty list does nothing.
        /// </summary>
        public void RemoveCapture(List<Guid> resourceHandles)
        {
            // IDs are collected first because removing from a Dictionary while enumerating it
            // invalidates the enumerator.
            List<Guid> captureManagerIDsToRemove = new List<Guid>();

            for (int i = 0; i < resourceHandles.Count; i++)
            {
                Guid currentResourceHandle = resourceHandles[i];

                Dictionary<Guid, Capture>.Enumerator enumerator = m_CaptureManager.GetEnumerator();

                while (enumerator.MoveNext() == true)
                {
                    Guid captureID = enumerator.Current.Key;
                    Capture capture = enumerator.Current.Value;

                    if (currentResourceHandle == capture.ResourceHandle)
                    {
                        captureManagerIDsToRemove.Add(captureID);
                    }
                }
            }

            for (int i = 0; i < captureManagerIDsToRemove.Count; i++)
            {
                Guid captureID = captureManagerIDsToRemove[i];

                m_CaptureManager.Remove(captureID);

                if (m_CaptureSegmentManager.ContainsKey(captureID) == true)
                {
                    Receiver.FreeCaptureMemorySegment(m_CaptureSegmentManager[captureID]);
                    m_CaptureSegmentManager.Remove(captureID);
                }

                if (m_CaptureSettingsManager.ContainsKey(captureID) == true)
                {
                    m_CaptureSettingsManager.Remove(captureID);
                }
            }
        }

        /// <summary>
        /// Finds a capture by Guid
        /// </summary>
        /// <param name="captureID"></param>
        /// <returns>A reference to Capture object if found, null if not found.</returns>
        public Capture FindCapture(Guid captureID)
        {
            Capture capture = null;

            try
            {
                if (m_CaptureManager.ContainsKey(captureID) == true)
                {
                    capture = m_CaptureManager[captureID];
                }
                else
                {
                    capture = null;
                }
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("", ex);
                capture = null;
            }

            return capture;
        }

        /// <summary>
        /// Finds a capture by name. Can return multiple captures in an array as they do not have a unique identifier.
        /// </summary>
        /// <param name="captureName"></param>
        /// <returns>An array of Captures if found, null reference if not found.</returns>
        public List<Capture> FindCapture(String captureName)
        {
            List<Capture> captures = new List<Capture>();

            try
            {
                Dictionary<Guid, Capture>.Enumerator enumerator = m_CaptureManager.GetEnumerator();

                while (enumerator.MoveNext() == true)
                {
                    Capture capture = enumerator.Current.Value;

                    // String.Equals(string) is ordinal and case-sensitive. A capture with a null
                    // CaptureName throws here, and the whole search then returns null.
                    if (capture.CaptureName.Equals(captureName) == true)
                    {
                        captures.Add(capture);
                    }
                }

                // Callers get null, not an empty list, when nothing matches.
                if (captures.Count == 0)
                {
                    captures = null;
                }
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("", ex);
                captures = null;
            }

            return captures;
        }

        /// <summary>
        /// Finds all captures.
        /// </summary>
        /// <returns>An array of all Captures if found, null reference if not found.</returns>
        public List<Capture> FindCapture()
        {
            List<Capture> captures = new List<Capture>();

            try
            {
                Dictionary<Guid, Capture>.Enumerator enumerator = m_CaptureManager.GetEnumerator();

                while (enumerator.MoveNext() == true)
                {
                    Capture capture = enumerator.Current.Value;

                    captures.Add(capture);
                }

                // The result is null, not an empty list, when no captures are recorded.
                if (captures.Count == 0)
                {
                    captures = null;
                }
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("", ex);
                captures = null;
            }

            return captures;
        }

        /// <summary>
        /// Finds capture memory by Guid.
        /// </summary>
        /// <param name="captureID"></param>
        /// <returns>Reference to capture memory if found, null if not found.</returns>
        public object FindCaptureSegment(Guid captureID)
        {
            object captureSegment = null;

            try
            {
                if (m_CaptureSegmentManager.ContainsKey(captureID) == true)
                {
                    captureSegment = m_CaptureSegmentManager[captureID];
                }
                else
                {
                    captureSegment = null;
                }
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("", ex);
                captureSegment = null;
            }

            return captureSegment;
        }

        /// <summary>
        /// Finds the capture settings by Guid
        /// </summary>
        /// <param name="captureID"></param>
        /// <returns>Reference to capture settings object if found, null if not found.</returns>
        public object FindCaptureSettings(Guid captureID)
        {
            object captureSettings = null;

            try
            {
                if (m_CaptureSettingsManager.ContainsKey(captureID) == true)
                {
                    captureSettings = m_CaptureSettingsManager[captureID];
                }
                else
                {
                    captureSettings = null;
                }
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("", ex);
                captureSettings = null;
            }

            return captureSettings;
        }
    }
}
