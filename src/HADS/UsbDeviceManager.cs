/*
 * Keeps a process-wide registry of removable USB devices, keyed by device name, that is brought in
 * step with the bus on each query. Each lookup locks the device dictionary and calls Refresh.
 * Refresh reads the Win32_USBControllerDevice WMI instances, dismisses devices that are gone and
 * creates devices for new names whose vendor and product have a registered factory. Each device
 * gets its own manual-reset abort handle, which is set before the device is dismissed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace HADS
{
    /// <summary>
    /// The removable USB devices on the bus that a factory is registered for, by device name
    /// ("USB\VID_vvvv&amp;PID_pppp\serial"). The device list follows the bus each time it is asked: devices
    /// plugged in are created and initialized, devices unplugged are dismissed.
    /// </summary>
    public sealed class UsbDeviceManager
    {
        private static readonly UsbDeviceManager sm_Instance = new UsbDeviceManager();
        /// <summary>
        /// The greedy prefix backtracks to the last pair of double quotes, so ID is the quoted
        /// device ID at the end of the WMI reference path, with its backslashes escaped as pairs.
        /// </summary>
        private static readonly Regex sm_PathRegex = new Regex(@"^.*""(?<ID>[^""]*)""$");

        /// <summary>
        /// Refresh adds and removes entries in m_Devices and m_AbortHandles together, both keyed by
        /// full device name, while m_Factories is keyed by the upper-cased vendor/product part.
        /// </summary>
        private readonly Dictionary<string, IUsbDeviceFactory> m_Factories = new Dictionary<string, IUsbDeviceFactory>();
        private readonly Dictionary<string, IRemovableDevice> m_Devices = new Dictionary<string, IRemovableDevice>();
        private readonly Dictionary<string, EventWaitHandle> m_AbortHandles = new Dictionary<string, EventWaitHandle>();

        private UsbDeviceManager()
        {
            // VendorProduct is upper case, so it matches the upper-cased lookup in Refresh; no
            // other key is registered, so only that device type is ever created.
            m_Factories.Add(USBNoiseSourceControl.VendorProduct, new USBNoiseSourceControl.Factory());
        }

        public static UsbDeviceManager Instance
        {
            get { return sm_Instance; }
        }

        /// <summary>The first device of type T on the bus; null when there is none.</summary>
        public T GetUsbDevice<T>() where T : class, IRemovableDevice
        {
            // The dictionaries are not thread-safe, so Refresh and the read happen under one lock.
            lock (m_Devices)
            {
                Refresh();
                return m_Devices.Values.OfType<T>().FirstOrDefault();
            }
        }

        /// <summary>The device of type T with this name; null when there is none.</summary>
        public T GetUsbDevice<T>(string name) where T : class, IRemovableDevice
        {
            lock (m_Devices)
            {
                Refresh();
                IRemovableDevice device;
                m_Devices.TryGetValue(name, out device);
                return device as T;
            }
        }

        public string[] GetUsbDeviceNames()
        {
            lock (m_Devices)
            {
                Refresh();
                return m_Devices.Keys.ToArray();
            }
        }

        public string ConnectDevice<T>(string name) where T : class, IRemovableDevice
        {
            // The lookup refreshes under the lock, but Connect itself runs after the lock is
            // released.
            T device = GetUsbDevice<T>(name);
            return device == null ? name + " not found" : device.Connect(name);
        }

        public string DisConnectDevice<T>(string name) where T : class, IRemovableDevice
        {
            T device = GetUsbDevice<T>(name);
            return device == null ? name + " not found" : device.DisConnect(name);
        }

        private void Refresh()
        {
            List<string> present = new List<string>();
            foreach (ManagementObject usbControllerDevice in new ManagementClass("Win32_USBControllerDevice").GetInstances())
            {
                Match match = sm_PathRegex.Match((usbControllerDevice.Properties["Dependent"].Value as string) ?? "");
                if (match.Success)
                {
                    present.Add(match.Groups["ID"].Value.Replace(@"\\", @"\"));
                }
            }

            // ToArray copies the names first because the loop removes from the dictionaries it
            // reads. Setting the handle before Dismiss releases anything waiting on it, and the
            // handle is disposed only afterwards.
            foreach (string name in m_Devices.Keys.Except(present).ToArray())
            {
                m_AbortHandles[name].Set();
                m_Devices[name].Dismiss();
                m_AbortHandles[name].Dispose();
                m_Devices.Remove(name);
                m_AbortHandles.Remove(name);
            }

            foreach (string name in present.Except(m_Devices.Keys).ToArray())
            {
                IUsbDeviceFactory factory;
                // If Create or Init throws, the handle is disposed and the exception leaves
                // Refresh and the calling lookup. The device is not added, so the next Refresh
                // tries it again, and the remaining new names are not handled in this pass.
                if (m_Factories.TryGetValue(new DeviceString(name).Device.ToUpperInvariant(), out factory))
                {
                    EventWaitHandle abortHandle = new ManualResetEvent(false);
                    try
                    {
                        IRemovableDevice device = factory.Create(name, abortHandle);
                        device.Init();
                        m_Devices.Add(name, device);
                        m_AbortHandles.Add(name, abortHandle);
                    }
                    catch
                    {
                        abortHandle.Dispose();
                        throw;
                    }
                }
            }
        }
    }
}
