/*
 * Holds one hot-plug event, a connect or disconnect type plus the device's hardware ID and serial
 * number, which the monitor's update thread reads to add or remove the device at the proxy.
 */
using System;

namespace Agilent.ObtPhysics.HotPlug
{
    public class HardwareUpdateInfo
    {
        public HardwareUpdateInfo()
        {
            // Starts as an empty string so readers of SerialNumber get a non-null value until one
            // is assigned.
            this.SerialNumber = "";
        }

        public UInt32 HwID { get; set; }
        public String SerialNumber { get; set; }
    }

    public class HardwareUpdate : IHardwareUpdate
    {
		private UpdateType m_Type;
        private HardwareUpdateInfo m_HwInfo;

        #region IHardwareUpdate Members

        public UpdateType Type
        {
            get
            {
                return m_Type;
            }
            set
            {
                m_Type = value;
            }
        }

        public HardwareUpdateInfo HwInfo
        {
            get
            { 
				return m_HwInfo;
            }
            set
            { 
				m_HwInfo = value;
            }
        }

        #endregion
    }
}
