using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Management;
using Agilent.ObtPhysics.Mpa;

namespace Agilent.ObtPhysics.HotPlug
{
    /// <summary>
    /// monitor for usb devices connecting.
    /// </summary>
    /// <code>
    ///    USBMon = new USBMonitor();
    ///    USBMon.HardwareDetected += (HardwareUpdate ev) => { };
    ///    if(!USBMon.Init())
    ///        Console.WriteLine("USBMonitor failed to initialize");
    ///    Thread.Sleep(10000);
    ///    USBMon.ShutDown();
    /// </code>
    public class USBMonitor
    {
        //Product id and name of hardware which is directly compatible with simplified detection method 
        Dictionary<string, uint> m_supportedDevices = new Dictionary<string, uint>();
        /// <summary>
        /// Null before Init and after ShutDown.
        /// </summary>
        private ManagementEventWatcher m_Watcher;

        public USBMonitor()
        { 
        }
           /// <summary>
        /// Initializes hot plug. 
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            //devices currently can't be added during runtime however they are removed if the MPA goes autonomous
            m_supportedDevices = MpaConfigManager.GetAllSupportedDevices();
           
            {
               // An empty handler keeps HardwareDetected non-null when USBEventHandler raises it.
               // Each call to Init adds one more.
               HardwareDetected += (x) =>
               {

               };
            }

             {
                 string scope = @"root\CIMV2";
                 // WITHIN 2 makes WMI poll every 2 seconds. Operation events cover creation,
                 // deletion and modification, and USBEventHandler keeps only the first two.
                 string qstr = "SELECT * FROM __InstanceOperationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBControllerDevice' ";

                 m_Watcher = new ManagementEventWatcher(scope, qstr);
                 m_Watcher.EventArrived += USBEventHandler;
                 try
                 {
                     m_Watcher.Start();
                 }
                 catch (Exception ex)
                 {
                     System.Diagnostics.Trace.WriteLine("USBMonitor could not start management event watcher: " + ex.Message);
                     // The watcher stays assigned, so ShutDown still stops and disposes it.
                     return false;
                 }
             }
             return true;
        }


        /// <summary>
        /// stops and releases the management event watcher
        /// </summary>
        public void ShutDown()
        {
            // Errors while stopping are ignored. A second call finds the watcher null and does
            // nothing.
            try
            {
                if (m_Watcher != null)
                {
                    m_Watcher.Stop();
                    m_Watcher.Dispose();
                    m_Watcher = null;
                }
            }
            catch(Exception) { }
        }

        /// <summary>
        /// Helper function that queries WMI for the list of usb devices.  It is not needed during normal operations but can be useful
        /// if the monitor thread crashes.
        /// </summary>
        /// <returns>List of compatible devices currently attached to the system</returns>
        public List<HardwareUpdateInfo> CurrentDevices
        {
            get
            {
                List<HardwareUpdateInfo> retval = new List<HardwareUpdateInfo>();
                // Lists the USB devices attached when the property is read. Each Dependent is a
                // WMI path ending in the quoted device id.
                ManagementClass mc = new ManagementClass("Win32_USBControllerDevice");
                foreach (ManagementObject o in mc.GetInstances())
                {
                    string str;
                    str = o.Properties["Dependent"].Value as string;
                    if (str != null)
                    {
                        // The regex takes the quoted text at the end of the path:
                        // X.DeviceID="USB\\A\\B" gives USB\\A\\B. The next step turns each doubled
                        // backslash into one, which gives USB\A\B.
                        Match match = m_PathRegex.Match(str);
                        if (match.Success)
                        {
                            string id = match.Groups["ID"].Value;
                            id = id.Replace(@"\\", @"\");
                            HardwareUpdateInfo hw = IsSupportedDevice(id);
                            if (hw != null)
                            {
                                retval.Add(hw);
                            }                            
                        }
                    }                    
                }
                return retval;
            }
        }
        ~USBMonitor()
        {
            ShutDown();
        }

private const string USB = "USB";
/// <summary>
/// Accepts only an id of exactly three backslash-separated parts, with "USB" first in any case and
/// a key of m_supportedDevices second. The third part becomes the serial number, and any other id
/// gives null.
/// </summary>
private HardwareUpdateInfo IsSupportedDevice(string DevID)
{
    string[] parts = DevID.Split('\\');
    if (parts.Length != 3)
        return null;

    // parts[0] == "USB"
    if (string.Compare(parts[0], USB, true) != 0)
        return null;

    uint hwID;
    if (m_supportedDevices.TryGetValue(parts[1], out hwID))
        return new HardwareUpdateInfo { SerialNumber = parts[2], HwID = hwID };

    return null;
}
        

        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject targetInstance;
            targetInstance = (ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value;
            string dependency = (string)targetInstance.Properties["Dependent"].Value;
            
            // The match is not checked here. A failed match leaves the ID group empty, which
            // splits into one part, so IsSupportedDevice returns null.
            Match match = m_PathRegex.Match(dependency);
            string id = match.Groups["ID"].Value;
            id = id.Replace(@"\\", @"\");
            HardwareUpdateInfo hw = IsSupportedDevice(id);
            if (hw == null)
                return;

            HardwareUpdate hu = new HardwareUpdate();
            hu.HwInfo = hw;
            // Modification events reach the default case and are dropped.
            string eventName = e.NewEvent.ClassPath.ClassName;
            switch (eventName)
            {
                case "__InstanceCreationEvent":
                    hu.Type = UpdateType.Connect;
                    break;
                case "__InstanceDeletionEvent":
                    hu.Type = UpdateType.Disconnect;
                    break;
                default:
                    return; //Unexpected event type
            }
            // Subscribers run on the thread that WMI delivers the event on.
            HardwareDetected(hu);
        }

        //Helper regex
        private static Regex m_PathRegex = new Regex(@"^.*""(?<ID>[^""]*)""$");
        public event Action<IHardwareUpdate> HardwareDetected;
    }
}
