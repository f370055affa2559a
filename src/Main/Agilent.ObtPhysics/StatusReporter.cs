namespace Agilent.ObtPhysics
{
    /// <summary>Where modules and algorithms report status changes.</summary>
    public partial interface IStatusReporter
    {
        /// <summary>Reports the state of a frequency reference: present, locked, external.</summary>
        void SetFrequencyReferenceStatus(FrequencyReferenceType type, bool valid, bool locked, bool external);
    }

    /// <summary>The instrument's status: the flags modules and algorithms set and clear.</summary>
    public sealed partial class StatusReporter : IStatusReporter
    {
        private static readonly StatusReporter sm_Instance = new StatusReporter();
        private readonly object m_Lock = new object();
        private bool m_DiscoveringHardware;
        private bool m_FreqRefValid;
        private bool m_FreqRefLocked;
        private bool m_FreqRefExternal;

        private StatusReporter()
        {
        }

        public static StatusReporter Instance
        {
            get { return sm_Instance; }
        }

        public void SetDiscoveringHardware()
        {
            lock (m_Lock)
            {
                m_DiscoveringHardware = true;
            }
        }

        public void ClearDiscoveringHardware()
        {
            lock (m_Lock)
            {
                m_DiscoveringHardware = false;
            }
        }

        public bool GetDiscoveringHardware()
        {
            lock (m_Lock)
            {
                return m_DiscoveringHardware;
            }
        }

        public void SetFrequencyReferenceStatus(FrequencyReferenceType type, bool valid, bool locked, bool external)
        {
            lock (m_Lock)
            {
                m_FreqRefValid = valid;
                m_FreqRefLocked = locked;
                m_FreqRefExternal = external;
            }
        }
    }
}
