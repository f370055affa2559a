// Stand-in for the E6618A MPA driver's configuration: MpaConfigManager (supported devices, config
// folders, adapter instances) and UsbMpaAssignment (which adapter serial belongs to which module group).
using System;
using System.Collections.Generic;
using System.IO;
using Agilent.ObtPhysics.Simulation;

namespace Agilent.ObtPhysics.Mpa
{
    public static class MpaConfigManager
    {
        /// <summary>USB id of the E6618A: vendor 0x0957, product 0x180B.</summary>
        public const uint E6618AUsbID = 0x0957180B;

        private static string sm_E6618ConfigPath = GetDefaultE6618ConfigPath();

        /// <summary>The USB devices the driver supports: vendor and product key to USB id.</summary>
        public static Dictionary<string, uint> GetAllSupportedDevices()
        {
            return new Dictionary<string, uint> { { SimulatedUsbBus.E6618AVendorProduct, E6618AUsbID } };
        }

        public static string GetDefaultE6618ConfigPath()
        {
            return Path.Combine(Path.GetTempPath(), "E6618A");
        }

        public static void SetE6618ConfigPath(string path)
        {
            sm_E6618ConfigPath = path;
        }

        /// <summary>Folder of the configuration files, the USB MPA assignment files among them.</summary>
        public static string GetXConfigFileFolder()
        {
            return sm_E6618ConfigPath;
        }

        /// <summary>A driver instance for the adapter with this USB id; null for an id the driver does not support.</summary>
        public static IMpaInitialize CreateMpaInstance(uint usbID)
        {
            return usbID == E6618AUsbID ? new SimulatedMpa() : null;
        }
    }

    /// <summary>The adapter serial number assigned to a module group, read from UsbMpaAssignment&lt;n&gt;.txt.</summary>
    public class UsbMpaAssignment
    {
        /// <summary>Serial number that accepts any adapter.</summary>
        public const string AnySerialNumber = "*";

        public string SerialNumber { get; private set; }

        public string DeviceOptions { get; private set; }

        public static bool IsAny(string serialNumber)
        {
            return serialNumber == AnySerialNumber;
        }

        /// <summary>
        /// Reads the assignment of module group hwNumber: the serial number on the first line of the file,
        /// device options on the second. Without a file the assignment is any serial, and the error says why.
        /// </summary>
        public static string GetUsbAssignment(string folder, int hwNumber, out UsbMpaAssignment assignment)
        {
            assignment = new UsbMpaAssignment { SerialNumber = AnySerialNumber, DeviceOptions = "" };
            string file = Path.Combine(folder ?? "", "UsbMpaAssignment" + hwNumber + ".txt");
            if (!File.Exists(file))
            {
                return "No USB MPA assignment file " + file;
            }
            string[] lines = File.ReadAllLines(file);
            if (lines.Length > 0 && lines[0].Trim().Length > 0)
            {
                assignment.SerialNumber = lines[0].Trim();
            }
            if (lines.Length > 1)
            {
                assignment.DeviceOptions = lines[1].Trim();
            }
            return "";
        }
    }
}
