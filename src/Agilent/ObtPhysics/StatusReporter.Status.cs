namespace Agilent.ObtPhysics
{
    /// <summary>
    /// The status flags PhysicsStatus reports. The frequency reference, trigger, USB and SNS flags follow what the
    /// modules and the USB bus report; these models have no probe, BBIQ, preselector or external mixer hardware
    /// and report no LO or source faults, so those flags stay clear. No code reports an ADC overload or a source
    /// waiting for its trigger, so those flags stay clear too.
    /// </summary>
    public sealed partial class StatusReporter
    {
        /// <summary>
        /// The external reference counts as valid only when it is both selected and reported valid;
        /// a valid internal reference gives false.
        /// </summary>
        public bool GetExtFreqRefValid()
        {
            lock (m_Lock) { return m_FreqRefExternal && m_FreqRefValid; }
        }

        /// <summary>
        /// True whenever the last reported reference was external, whether or not it was valid or
        /// locked.
        /// </summary>
        public bool GetExternalFrequencyRefereceSourceDetection()
        {
            lock (m_Lock) { return m_FreqRefExternal; }
        }

        /// <summary>"External" when the instrument runs on an external frequency reference, else "Internal".</summary>
        public string GetSelectedTimebaseState()
        {
            return GetExternalFrequencyRefereceSourceDetection() ? "External" : "Internal";
        }

        public bool GetFreqRefLockStatus()
        {
            lock (m_Lock) { return m_FreqRefLocked; }
        }

        /// <summary>
        /// There is no separate 100 MHz lock flag; this reports the same frequency reference lock.
        /// </summary>
        public bool Get100MHzFreqRefLockStatus()
        {
            return GetFreqRefLockStatus();
        }

        /// <summary>
        /// GetLOUnlock always returns false, so the 4800 MHz second LO always reads as locked.
        /// </summary>
        public bool Get4800MHzSecondLOLockStatus()
        {
            return !GetLOUnlock();
        }

        /// <summary>A USB device (an MPA) is connected.</summary>
        public bool GetUSBDeviceConnected()
        {
            // Any USB device in the container counts, whatever its kind.
            return UsbDevicesContainer.Instance.GetUsbDevicesInfo().Count > 0;
        }

        /// <summary>A smart noise source is on the USB bus.</summary>
        public bool GetSNSConnected()
        {
            return HADS.UsbDeviceManager.Instance.GetUsbDevice<HADS.USBNoiseSourceControl>() != null;
        }

        /// <summary>
        /// Fixed answers for hardware and conditions this code never reports; GetTimebaseDacValue
        /// always gives 0.
        /// </summary>
        public bool GetSourceWaitingForTrigger() { return false; }
        public bool GetSourceInControlStream() { return false; }
        public bool GetLOUnlock() { return false; }
        public bool GetAdcOverload() { return false; }
        public bool GetCRFSourceFreqUnlock() { return false; }
        public bool GetCRFSourceALCUnlevelled() { return false; }
        public bool GetCRFSourceDACOverload() { return false; }
        public bool GetTemperatureOverDetected() { return false; }
        public int GetTimebaseDacValue() { return 0; }
        public bool GetProbeConnected() { return false; }
        public bool GetProbeConnectionChange() { return false; }
        public bool GetExternalMixerUSBConnected() { return false; }
        public bool GetExtMixLostLOPower() { return false; }
        public bool GetBBIQInputOverload() { return false; }
        public bool GetBBIQ100MHzDcmPllUnlock() { return false; }
        public bool GetBBIQFeldsparLvdsPllUnlock() { return false; }
        public bool GetBBIQFpgaPllUnlock() { return false; }
        public bool GetRFPreselOverload() { return false; }
        public bool GetRFPreselRF2SwitchError() { return false; }
        public bool GetRFPreselBypassSwitchError() { return false; }
    }
}
