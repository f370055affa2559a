// Stand-in for the USB bus of the instrument's controller: the devices plugged in, which the Windows WMI
// stand-in (System.Management) reports and the MPA driver stand-in opens. It starts with one E6618A
// multiport adapter and one smart noise source plugged in; Plug and Unplug connect and disconnect devices
// and raise the WMI events.
using System;
using System.Collections.Generic;

namespace Agilent.ObtPhysics.Simulation
{
    public class SimulatedUsbDevice
    {
        public SimulatedUsbDevice(string vendorProduct, string serialNumber)
        {
            VendorProduct = vendorProduct;
            SerialNumber = serialNumber;
        }

        /// <summary>Vendor and product key, e.g. "VID_0957&amp;PID_180B".</summary>
        public string VendorProduct { get; private set; }

        public string SerialNumber { get; private set; }

        /// <summary>The PnP device id, "USB\&lt;vendor&amp;product&gt;\&lt;serial&gt;".</summary>
        public string DeviceId
        {
            get { return @"USB\" + VendorProduct + @"\" + SerialNumber; }
        }
    }

    public static class SimulatedUsbBus
    {
        /// <summary>Vendor and product key of the E6618A multiport adapter (USB id 0x0957180B).</summary>
        public const string E6618AVendorProduct = "VID_0957&PID_180B";

        public static readonly SimulatedUsbDevice E6618A = new SimulatedUsbDevice(E6618AVendorProduct, "MY56180001");

        /// <summary>The smart noise source (USB id 0x09571F18), simulated by the WinUSB stand-in.</summary>
        public static readonly SimulatedUsbDevice NoiseSource = new SimulatedUsbDevice("VID_0957&PID_1F18", "MY57180002");

        private static readonly List<SimulatedUsbDevice> sm_Devices = new List<SimulatedUsbDevice> { E6618A, NoiseSource };

        /// <summary>Raised with true when a device is plugged in, false when it is unplugged.</summary>
        public static event Action<SimulatedUsbDevice, bool> DeviceChanged;

        public static SimulatedUsbDevice[] Devices
        {
            get { lock (sm_Devices) { return sm_Devices.ToArray(); } }
        }

        public static bool IsPlugged(string vendorProduct, string serialNumber)
        {
            lock (sm_Devices)
            {
                return sm_Devices.Exists(d => d.VendorProduct == vendorProduct && d.SerialNumber == serialNumber);
            }
        }

        public static void Plug(SimulatedUsbDevice device)
        {
            lock (sm_Devices)
            {
                if (sm_Devices.Contains(device))
                {
                    return;
                }
                sm_Devices.Add(device);
            }
            DeviceChanged?.Invoke(device, true);
        }

        public static void Unplug(SimulatedUsbDevice device)
        {
            lock (sm_Devices)
            {
                if (!sm_Devices.Remove(device))
                {
                    return;
                }
            }
            DeviceChanged?.Invoke(device, false);
        }
    }
}
