// Stand-in for the Windows WMI classes of System.Management that USBMonitor uses. It answers
// Win32_USBControllerDevice queries from the simulated USB bus (SimulatedUsbBus) and raises
// __InstanceCreationEvent / __InstanceDeletionEvent when a device is plugged in or unplugged.
using System;
using System.Collections;
using System.Collections.Generic;
using Agilent.ObtPhysics.Simulation;

namespace System.Management
{
    public class PropertyData
    {
        public PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> m_Properties = new Dictionary<string, PropertyData>();

        public PropertyData this[string propertyName]
        {
            get { return m_Properties[propertyName]; }
        }

        internal void Add(string name, object value)
        {
            m_Properties[name] = new PropertyData(value);
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; private set; }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(string className)
        {
            ClassPath = new ManagementPath(className);
            Properties = new PropertyDataCollection();
        }

        public ManagementPath ClassPath { get; private set; }

        public PropertyDataCollection Properties { get; private set; }

        /// <summary>A Win32_USBControllerDevice instance whose Dependent names the device.</summary>
        internal static ManagementObject UsbControllerDevice(SimulatedUsbDevice device)
        {
            ManagementObject instance = new ManagementObject("Win32_USBControllerDevice");
            instance.Properties.Add("Dependent",
                @"\\SIMULATED\root\cimv2:Win32_PnPEntity.DeviceID=""" + device.DeviceId.Replace(@"\", @"\\") + @"""");
            return instance;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className) : base(className)
        {
        }
    }

    public class ManagementClass
    {
        private readonly string m_ClassName;

        public ManagementClass(string path)
        {
            m_ClassName = path;
        }

        /// <summary>The instances of the class; Win32_USBControllerDevice lists the devices on the bus.</summary>
        public IEnumerable GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            // Any class other than Win32_USBControllerDevice gives an empty list in this stub,
            // whereas System.Management would query WMI for that class's instances.
            if (m_ClassName == "Win32_USBControllerDevice")
            {
                foreach (SimulatedUsbDevice device in SimulatedUsbBus.Devices)
                {
                    instances.Add(ManagementBaseObject.UsbControllerDevice(device));
                }
            }
            return instances;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>Watches the simulated USB bus for device creation and deletion events.</summary>
    public class ManagementEventWatcher : IDisposable
    {
        /// <summary>
        /// Both arguments are ignored in this stub, unlike System.Management, whose watcher uses
        /// the scope and query to select events. Once Start has run, this stub raises an event for
        /// every plug and unplug on the simulated bus.
        /// </summary>
        public ManagementEventWatcher(string scope, string query)
        {
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            SimulatedUsbBus.DeviceChanged += OnDeviceChanged;
        }

        public void Stop()
        {
            SimulatedUsbBus.DeviceChanged -= OnDeviceChanged;
        }

        public void Dispose()
        {
            Stop();
        }

        private void OnDeviceChanged(SimulatedUsbDevice device, bool plugged)
        {
            ManagementBaseObject newEvent = new ManagementBaseObject(plugged ? "__InstanceCreationEvent" : "__InstanceDeletionEvent");
            newEvent.Properties.Add("TargetInstance", ManagementBaseObject.UsbControllerDevice(device));
            EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
        }
    }
}
