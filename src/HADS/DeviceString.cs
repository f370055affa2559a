namespace HADS
{
    /// <summary>
    /// The parts of a USB device name as the bus reports it, "USB\VID_vvvv&amp;PID_pppp\serial".
    /// </summary>
    public class DeviceString
    {
        public DeviceString(string deviceName)
        {
            // The name needs at least three backslash-separated parts; fewer makes the constructor
            // throw IndexOutOfRangeException. Any parts after the third are ignored.
            string[] parts = deviceName.Split('\\');
            Bus = parts[0];
            Device = parts[1];
            ID = parts[2];
        }

        /// <summary>The bus, "USB".</summary>
        public string Bus { get; private set; }

        /// <summary>Vendor and product, "VID_vvvv&amp;PID_pppp".</summary>
        public string Device { get; private set; }

        /// <summary>The instance id, the serial number.</summary>
        public string ID { get; private set; }
    }
}
