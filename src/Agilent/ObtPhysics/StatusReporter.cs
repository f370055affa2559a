using System;

namespace Agilent.ObtPhysics
{
    /// <summary>Where modules and algorithms report status changes.</summary>
    public partial interface IStatusReporter
    {
        /// <summary>Reports the state of a frequency reference: present, locked, external.</summary>
        void SetFrequencyReferenceStatus(FrequencyReferenceType type, bool valid, bool locked, bool external);
    }

    /// <summary>
    /// The instrument's status: the flags modules and algorithms set and clear. A change raises
    /// OnStatusUpdate and the event of its kind: connection, hardware status or measurement.
    /// </summary>
    public sealed partial class StatusReporter : IStatusReporter
    {
        /// <summary>
        /// Built at type initialization; the private constructor makes this the only instance.
        /// </summary>
        private static readonly StatusReporter sm_Instance = new StatusReporter();
        /// <summary>
        /// Guards every flag; the Get methods read under it too, so each read sees a whole value.
        /// </summary>
        private readonly object m_Lock = new object();
        private bool m_DiscoveringHardware;
        private bool m_FreqRefValid;
        private bool m_FreqRefLocked;
        private bool m_FreqRefExternal;
        private bool m_Aligning;
        /// <summary>
        /// Starts empty and SetCurrentAlignment maps null to empty, so GetCurrentAlignment never
        /// returns null.
        /// </summary>
        private string m_CurrentAlignment = "";
        private bool m_WaitingForTrigger;

        private StatusReporter()
        {
        }

        public static StatusReporter Instance
        {
            get { return sm_Instance; }
        }

        /// <summary>Any status change.</summary>
        public event EventHandler OnStatusUpdate;

        /// <summary>A device was connected or disconnected, or hardware discovery started or ended.</summary>
        public event EventHandler OnConnectionEvent;

        /// <summary>A hardware state changed: reference, locks, overloads.</summary>
        public event EventHandler OnHardwareStatusEvent;

        /// <summary>A measurement state changed: aligning, waiting for trigger.</summary>
        public event EventHandler OnMeasurementEvent;

        /// <summary>Sets a flag; raises the events when it changed.</summary>
        private void Change<T>(ref T field, T value, Func<EventHandler> kindEvent)
        {
            lock (m_Lock)
            {
                // Setting a flag to its current value raises nothing; Equals compares values, so
                // for the alignment name this is string equality.
                if (Equals(field, value))
                {
                    return;
                }
                field = value;
            }
            // Events are raised after the lock is released, so a handler may call the Get methods
            // without deadlock. It may also see a later value if another thread changed the flag
            // in between. The lambda reads the event field only at this point.
            kindEvent()?.Invoke(this, EventArgs.Empty);
            // The kind's event fires first, then OnStatusUpdate, once for each flag that changed.
            OnStatusUpdate?.Invoke(this, EventArgs.Empty);
        }

        public void SetDiscoveringHardware()
        {
            Change(ref m_DiscoveringHardware, true, () => OnConnectionEvent);
        }

        public void ClearDiscoveringHardware()
        {
            Change(ref m_DiscoveringHardware, false, () => OnConnectionEvent);
        }

        public bool GetDiscoveringHardware()
        {
            lock (m_Lock) { return m_DiscoveringHardware; }
        }

        /// <summary>
        /// Each flag changes on its own, so one call can raise up to three event pairs. A reader
        /// between them can see old and new flags mixed.
        /// </summary>
        public void SetFrequencyReferenceStatus(FrequencyReferenceType type, bool valid, bool locked, bool external)
        {
            Change(ref m_FreqRefValid, valid, () => OnHardwareStatusEvent);
            Change(ref m_FreqRefLocked, locked, () => OnHardwareStatusEvent);
            Change(ref m_FreqRefExternal, external, () => OnHardwareStatusEvent);
        }

        public void SetAligning()
        {
            Change(ref m_Aligning, true, () => OnMeasurementEvent);
        }

        public void ClearAligning()
        {
            Change(ref m_Aligning, false, () => OnMeasurementEvent);
        }

        public bool GetAligning()
        {
            lock (m_Lock) { return m_Aligning; }
        }

        public void SetCurrentAlignment(string alignment)
        {
            // Null is stored as empty.
            Change(ref m_CurrentAlignment, alignment ?? "", () => OnMeasurementEvent);
        }

        public string GetCurrentAlignment()
        {
            lock (m_Lock) { return m_CurrentAlignment; }
        }

        public void SetWaitingForTrigger(bool waiting)
        {
            Change(ref m_WaitingForTrigger, waiting, () => OnMeasurementEvent);
        }

        public bool GetWaitingForTrigger()
        {
            lock (m_Lock) { return m_WaitingForTrigger; }
        }
    }
}
