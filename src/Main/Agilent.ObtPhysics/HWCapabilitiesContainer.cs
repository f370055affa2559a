using System.Collections;
using System.Collections.Generic;

namespace Agilent.ObtPhysics
{
    /// <summary>The hardware capabilities the modules report at construction.</summary>
    public partial class HWCapabilitiesContainer
    {
    }

    /// <summary>Kind of a USB device in the UsbDevicesContainer.</summary>
    public enum USBDeviceType
    {
        PIM_MPA
    }

    /// <summary>Information tables of the USB devices currently connected, by device id.</summary>
    public sealed class UsbDevicesContainer
    {
        private static readonly UsbDevicesContainer sm_Instance = new UsbDevicesContainer();
        private readonly Dictionary<string, Hashtable> m_Devices = new Dictionary<string, Hashtable>();

        private UsbDevicesContainer()
        {
        }

        public static UsbDevicesContainer Instance
        {
            get { return sm_Instance; }
        }

        public void AddUsbDevicesInfo(string id, Hashtable info)
        {
            lock (m_Devices)
            {
                m_Devices[id] = info;
            }
        }

        public void RemoveUsbDevicesInfo(string id)
        {
            lock (m_Devices)
            {
                m_Devices.Remove(id);
            }
        }
    }
}
