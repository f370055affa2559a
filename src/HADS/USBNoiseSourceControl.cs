using System;
using System.Text;
using System.Threading;
using Agilent.SAPhysics.NoiseSource;

namespace HADS
{
    /// <summary>
    /// The USB smart noise source (SNS), a removable device driven over WinUSB: its state address switches
    /// the noise source, its temperature address reads the source's temperature and its EEPROM holds the
    /// ENR table.
    /// </summary>
    public class USBNoiseSourceControl : IRemovableDevice
    {
        /// <summary>Vendor and product of the smart noise source on the USB bus.</summary>
        public const string VendorProduct = "VID_0957&PID_1F18";

        private const byte Pipe = 1;
        /// <summary>
        /// Below LowFrequency the wait after a switch is LowFrequencySettleTimeMs; otherwise it is
        /// SettleTimeMs.
        /// </summary>
        private const double LowFrequency = 10.0e6;
        private const int SettleTimeMs = 5;
        private const int LowFrequencySettleTimeMs = 50;

        private readonly string m_DevName;
        private readonly EventWaitHandle m_AbortHandle;
        private WinUsbDevice m_WinUsbDevice;
        private UsbSnsStateAddress m_StateAddress;
        private UsbSnsTempAddress m_TempAddress;
        private WinUsbEepromBlockAddress m_EepromAddress;
        private bool m_PowerOn;
        private NoiseSourceType m_NoiseSourceMode = NoiseSourceType.SNS;
        private bool m_On;
        private DateTime m_Switched = DateTime.MinValue;

        public USBNoiseSourceControl(string devName, EventWaitHandle abortHandle)
        {
            m_DevName = devName;
            m_AbortHandle = abortHandle;
        }

        /// <summary>Creates the control of a smart noise source the bus reports.</summary>
        public class Factory : IUsbDeviceFactory
        {
            public IRemovableDevice Create(string devPath, EventWaitHandle abortHandle)
            {
                return new USBNoiseSourceControl(devPath, abortHandle);
            }
        }

        /// <summary>The HID interface of the older smart noise sources; this control drives the WinUSB ones only.</summary>
        public object HidDevice
        {
            // Always null.
            get { return null; }
        }

        /// <summary>The WinUSB interface; null while the device is not connected.</summary>
        public WinUsbDevice WinUsbDevice
        {
            get { return m_WinUsbDevice; }
        }

        /// <summary>Off keeps the noise source switched off whatever PowerOn says.</summary>
        public NoiseSourceType NoiseSourceMode
        {
            get { return m_NoiseSourceMode; }
            set
            {
                // The field changes before WriteState runs. If the write throws, the property
                // already shows the new value while m_On and m_Switched keep the old state.
                m_NoiseSourceMode = value;
                WriteState();
            }
        }

        public bool PowerOn
        {
            get { return m_PowerOn; }
            set
            {
                m_PowerOn = value;
                WriteState();
            }
        }

        /// <summary>The noise source's temperature in kelvin, read from the device.</summary>
        public double SNSTemperature
        {
            get
            {
                ulong temperature;
                // m_TempAddress stays null until Connect has constructed it, so reading before
                // then throws NullReferenceException.
                m_TempAddress.read(out temperature);
                return temperature;
            }
        }

        /// <summary>The ENR table the noise source's EEPROM holds, as the text of an ENR file.</summary>
        public string GetSNSCalData()
        {
            // Addresses run from 0 to MaxAddress inclusive, hence the +1: a MaxAddress of 255
            // reads 256 bytes.
            byte[] eeprom = new byte[m_EepromAddress.MaxAddress + 1];
            m_EepromAddress.read(eeprom.Length, eeprom, 0);

            // The text ends at the first 0x00 or 0xFF, the latter being erased EEPROM. With
            // neither, the whole block is text; a terminator at offset 0 gives an empty string.
            int length = Array.FindIndex(eeprom, b => b == 0x00 || b == 0xFF);
            // ASCII decoding turns bytes above 0x7F into '?'.
            return Encoding.ASCII.GetString(eeprom, 0, length < 0 ? eeprom.Length : length);
        }

        /// <summary>
        /// Waits until the noise source has settled after it was last switched; its output settles more
        /// slowly at low frequencies.
        /// </summary>
        public void SettleAdditionalBasedOnFreq(double frequency)
        {
            int settleTimeMs = frequency < LowFrequency ? LowFrequencySettleTimeMs : SettleTimeMs;
            // Example: switched 20 ms ago at 5 MHz, it waits 30 ms; at 100 MHz it does not wait.
            int remainingMs = settleTimeMs - (int)(DateTime.Now - m_Switched).TotalMilliseconds;
            if (remainingMs > 0)
            {
                Thread.Sleep(remainingMs);
            }
        }

        private void WriteState()
        {
            bool on = m_PowerOn && m_NoiseSourceMode != NoiseSourceType.Off;
            m_StateAddress.write((byte)(on ? 1 : 0));
            // The state is written on every call, but m_Switched moves only when the output really
            // changes. Rewriting the same state does not restart the settling wait.
            if (on != m_On)
            {
                m_On = on;
                m_Switched = DateTime.Now;
            }
        }

        #region IRemovableDevice

        public void Init()
        {
            // Connect's status text is dropped; a null WinUsbDevice afterwards shows the connect
            // failed.
            Connect(m_DevName);
        }

        public void Dismiss()
        {
            DisConnect(m_DevName);
        }

        public string Connect(string devName)
        {
            // A second Connect reports connected without reopening the device.
            if (m_WinUsbDevice != null)
            {
                return devName + " connected";
            }

            WinUsbDevice device = new WinUsbDevice();
            // An exception here reaches the caller; only failures while setting up the addresses
            // come back as text.
            device.ConnectToUsbDevice(new DeviceString(devName));
            try
            {
                m_StateAddress = new UsbSnsStateAddress(device, m_AbortHandle) { WritePipe = Pipe, ReadPipe = Pipe };
                m_TempAddress = new UsbSnsTempAddress(device, m_AbortHandle) { WritePipe = Pipe, ReadPipe = Pipe };
                m_EepromAddress = new WinUsbEepromBlockAddress(device, m_AbortHandle) { WritePipe = Pipe, ReadPipe = Pipe };
                m_StateAddress.Init();
                m_TempAddress.Init();
                m_EepromAddress.Init();
            }
            catch (Exception ex)
            {
                device.Dispose();
                return devName + " not connected: " + ex.Message;
            }

            // Set only after all three addresses are initialized, so a non-null WinUsbDevice means
            // a fully set-up device. After a failure it stays null, and a later Connect tries
            // again.
            m_WinUsbDevice = device;
            return devName + " connected";
        }

        public string DisConnect(string devName)
        {
            if (m_WinUsbDevice != null)
            {
                m_WinUsbDevice.Dispose();
                m_WinUsbDevice = null;
            }
            return devName + " disconnected";
        }

        #endregion
    }
}
