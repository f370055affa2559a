/*
 * Pairs a device's hardware ID and serial number with an ExtraTracing flag, which the constructor
 * sets to off.
 */
namespace Agilent.ObtPhysics
{
    internal class ProxyDeviceConfig
    {
        public ProxyDeviceConfig(uint hwId, string serialNumber)
        {
            this.HwId = hwId;
            this.SerialNumber = serialNumber;
            this.ExtraTracing = false;
        }

        public bool ExtraTracing { get; set; }

        public uint HwId { get; set; }
        public string SerialNumber { get; set; }
    }
}
