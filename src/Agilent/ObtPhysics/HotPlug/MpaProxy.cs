/*
 * Wraps one hot-pluggable multiport adapter device behind the PIM, MPA, diagnostic and capability
 * interfaces, so callers can hold a proxy object whether or not the hardware is attached.
 * SetConfiguration (static) and SetDeviceToProxy choose the device to watch for. HotPlugAdd then
 * creates, opens and initializes it through MpaConfigManager into m_Mpa, and HotPlugRemove or
 * Shutdown unregisters and closes it. Nearly every public member takes m_lock, forwards to m_Mpa
 * when present, and otherwise traces an error and returns a fixed fallback value or throws.
 * Hotplug paths take PhysicsHotplugLock before m_lock, and HwCapsRemove must run before
 * RemoveDevice because it reads the device still held in m_Mpa.
 */
using System;
using System.Diagnostics;
using Agilent.ObtPhysics.Mpa;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.Physics.Logging;
using HADS;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HWCapability = Agilent.SAPhysics.HWCapability;
using PhysicsHardwareStatistics = Agilent.SAPhysics.PhysicsHardwareStatistics;

namespace Agilent.ObtPhysics.HotPlug
{
    /// <summary>
    /// Acts as a proxy: every device operation goes through m_Mpa, which is null while no matching
    /// device is attached or after its open failed.
    /// </summary>
    class MpaProxy : PimObject, IMpa, IPimDiagAccess, ICapability
    {
        #region Member Variables

        /// <summary>
        /// Shared by every proxy instance and set only by SetConfiguration; UseThisDevice
        /// dereferences it on every outcome, so SetConfiguration must run before the first hotplug
        /// add.
        /// </summary>
        static private HadsErrorBuilder m_hadsErrorBuilder;

        /// <summary>
        /// Serial number to match on hotplug add; it can also be a value that
        /// UsbMpaAssignment.IsAny accepts, which makes the proxy take the first device found.
        /// </summary>
        private string m_ProxiedSerialNumber = "";
        /// <summary>
        /// The live device, or null; guarded by m_lock for the forwarding members, and replaced
        /// only through UseThisDevice and RemoveDevice.
        /// </summary>
        private IMpaInitialize m_Mpa = null;
        /// <summary>
        /// Compared against the hotplug USB id only when the proxy is bound to a specific serial
        /// number; the wildcard path ignores it.
        /// </summary>
        private uint m_UsbID = 0;
        private object m_lock = new object();
        /// <summary>
        /// Remembered so that a device attached later gets the same debug latch setting that
        /// SetTraceLevel would have applied.
        /// </summary>
        private SourceLevels m_debugLevelSource = SourceLevels.Critical;
        /// <summary>
        /// Severity used for hotplug trace messages; DetailedHotplugTracing raises it to Critical
        /// so the messages pass stricter trace filters.
        /// </summary>
        private TraceEventType m_TraceLevelHotplug = TraceEventType.Information;

        /// <summary>
        /// First field of an assembly header string; SetAssemblyHeader and FpgaReprogram(string)
        /// use it to pick the module assembly path.
        /// </summary>
        private const int assemblyHwID = 98;
        /// <summary>
        /// Header id that SetAssemblyHeader routes to SetChassisID and that GetAssemblyHeader
        /// writes into the synthesized chassis header.
        /// </summary>
        private const int chassisHwID = 99;
        private bool m_IsMimoSupported;

        #endregion

        #region Member Methods

        public MpaProxy()
        {
        }

        /// <summary>
        /// Runs on the finalizer thread without taking m_lock and without removing the USB
        /// registration, closing any device still held.
        /// </summary>
        ~MpaProxy()
        {
            RemoveDevice();
        }

        #endregion

        #region IPimObject Members

        public override string ModelName => "E6618A";

        /// <summary>
        /// Reports the opened device's serial number, not m_ProxiedSerialNumber, so it is empty
        /// until a hotplug add succeeds.
        /// </summary>
        public override string SerialNumber => m_Mpa == null ? "" : m_Mpa.SerialNumber;

        public override HwDeploymentType Type => HwDeploymentType.MpaProxy;

        /// <summary>
        /// Does nothing; the device is opened by HotPlugAdd through UseThisDevice, not by the usual
        /// PIM open step.
        /// </summary>
        public override void Open()
        {
        }

        public override void Initialize()
        {
        }

        /// <summary>
        /// Unregisters the USB info first, while m_Mpa still holds the GUID it needs, and then
        /// closes the device.
        /// </summary>
        public override void Shutdown()
        {
            lock (m_lock)
            {
                HwCapsRemove();
                RemoveDevice();
            }
        }

        public override bool FpgaVersionMismatch => false;

        public override bool OFCalDataMissingFromEE => false;

        /// <summary>
        /// Stores the level even with no device attached, so UseThisDevice can apply it when a
        /// device arrives later.
        /// </summary>
        public override void SetTraceLevel(SourceLevels debugLevelSource)
        {
            lock (m_lock)
            {
                m_debugLevelSource = debugLevelSource;

                if (m_Mpa != null)
                {
                    // Masking Verbose with ~Information leaves only the bit Verbose adds beyond
                    // Information, so only Verbose or All select debug level 9, and any lower
                    // level resets it to 0.
                    if (m_debugLevelSource.HasFlag(SourceLevels.Verbose & ~SourceLevels.Information))
                    {
                        m_Mpa.LatchDebugLevel = 9;
                    }
                    else
                    {
                        m_Mpa.LatchDebugLevel = 0;
                    }
                }
            }
        }

        #endregion IPimObject Members

        #region Proxy support

        /// <summary>
        /// Static, so the path and error builder apply to every proxy; the builder receives all
        /// construction reports raised in UseThisDevice.
        /// </summary>
        static public void SetConfiguration(string configurationPath, HadsErrorBuilder hadsErrorBuilder)
        {
            m_hadsErrorBuilder = hadsErrorBuilder;
            MpaConfigManager.SetE6618ConfigPath(configurationPath);
        }

        //load the USB device id that this proxy works with
        public void SetDeviceToProxy(uint usbID, string serialNumber)
        {
            // Only records what to match; nothing is opened here, and a device already held stays
            // until the next add or remove.
            lock (m_lock)
            {
                m_UsbID = usbID;
                m_ProxiedSerialNumber = serialNumber;
            }
        }

        public bool DetailedHotplugTracing
        {
            get 
            { 
                return m_TraceLevelHotplug == TraceEventType.Critical; 
            }

            set 
            { 
                m_TraceLevelHotplug = value ? TraceEventType.Critical : TraceEventType.Information; 
            }
        }

        /// <summary>
        /// Exposes the same lock the forwarding members use, so an outside caller can hold it
        /// across several calls and keep a hotplug remove from closing the device in between.
        /// </summary>
        public object SyncLock
        {
            get { return m_lock; }
        }

        //a "hotplug add" has been detected
        public void HotPlugAdd(uint foundUsbID, string foundSerialNumber)
        {
            // Two ways to claim a device: a wildcard proxy takes any device but only while it
            // holds none, and a bound proxy takes only a device whose USB id and serial number
            // (case-sensitive compare) both match, even if it already holds one, which
            // UseThisDevice closes first.
            PhysicsTrace.Trace(m_TraceLevelHotplug, "MpaProxy.HotPlugAdd: " + foundSerialNumber);

            //is this the device being proxied and not already open?
            if (UsbMpaAssignment.IsAny(m_ProxiedSerialNumber))
            {
                // Read before the locks are taken, so two adds arriving together can both pass
                // this test; UseThisDevice then closes the first device before creating the
                // second.
                if (m_Mpa == null)
                {
                    // The global hotplug lock is always taken before m_lock, here and in
                    // HotPlugRemove; keeping that order avoids a deadlock against other hotplug
                    // handlers.
                    using(new PhysicsHotplugLock())
                    {
                        lock (m_lock)
                        {
                            UseThisDevice(foundUsbID, foundSerialNumber);
                        }
                    }
                }
            }
            else if (m_UsbID == foundUsbID && 0 == String.Compare(m_ProxiedSerialNumber, foundSerialNumber, false))
            {
                using (new PhysicsHotplugLock())
                {
                    lock (m_lock)
                    {
                        UseThisDevice(foundUsbID, foundSerialNumber);
                    }
                }
            }
        }

        //a "hotplug remove" has been detected
        public void HotPlugRemove(uint foundUsbID, string foundSerialNumber)
        {
            // Matches on the open device's own USB id and serial number rather than on the
            // configured values, so a wildcard proxy also releases the device it actually claimed.
            PhysicsTrace.Trace(m_TraceLevelHotplug, "MpaProxy.HotPlugRemove: " + foundSerialNumber);

            //is this the device being proxied?
            IMpaInitialize mpa = m_Mpa;
            // m_Mpa is copied to a local before the locks are taken, so the test works on one
            // reference even if another thread clears the field.
            if (mpa != null && 
                mpa.UsbID == foundUsbID &&
                mpa.SerialNumber == foundSerialNumber)
            {
                using (new PhysicsHotplugLock())
                {
                    lock (m_lock)
                    {
                        // Unregister before closing, because HwCapsRemove needs the GUID of the
                        // device still stored in m_Mpa.
                        HwCapsRemove();
                        RemoveDevice();
                    }
                }
            }
        }

        /// <summary>
        /// Steps run in a fixed order: close any old device, create, open, apply debug level,
        /// initialize, copy construction errors, and register only on success; the re-entrant
        /// m_lock is already held by both callers, and they ignore the returned flag.
        /// </summary>
        private bool UseThisDevice(uint usbID, string serialNumber)
        {
            lock (m_lock)
            {
                // Any previous device is closed but not unregistered here, so its USB info entry
                // stays unless HwCapsRemove ran earlier.
                RemoveDevice();

                PhysicsTrace.Trace(m_TraceLevelHotplug, "MpaProxy.UseDevice: " + serialNumber);

                // Create the MPA. Use config to determine actual MPA type.
                m_Mpa = (IMpaInitialize)MpaConfigManager.CreateMpaInstance(usbID);

                // Check if the MPA is created successfully
                if (m_Mpa == null)
                {
                    // On a null instance nothing was opened, so the proxy is simply left empty and
                    // a construction report is raised.
                    PhysicsTrace.Trace(m_TraceLevelHotplug, "MpaProxy.UseDevice failed to CreateMpaInstance");
                    m_hadsErrorBuilder.insertConstructionReport(ReportEnumType.CONSTRUCT_PIM_CREATE_FAIL, "Unable to get MPA module driver for serial number: " + serialNumber);
                    return false;
                }

                // Check if the MPA failed to open
                if (m_Mpa.Open(usbID, serialNumber) == false)
                {
                    PhysicsTrace.Trace(m_TraceLevelHotplug, "MpaProxy.UseDevice failed to Open: " + serialNumber);
                    // The failed instance is dropped without calling Close, leaving the proxy
                    // empty so forwarding members take their fallback paths.
                    m_Mpa = null;
                    m_hadsErrorBuilder.insertConstructionReport(ReportEnumType.CONSTRUCT_NOT_OPEN, "Unable to Open MPA serial number: " + serialNumber);
                    return false;
                }

                // HasFlag(Verbose) needs every Verbose bit, which only Verbose and All carry; for
                // any other level the new instance keeps its own debug level.
                if (m_debugLevelSource.HasFlag(SourceLevels.Verbose))
                {
                    m_Mpa.LatchDebugLevel = 9;
                }

                // Now try to initialize the MPA
                bool success = m_Mpa.Initialize();

                // Errors are forwarded whether or not Initialize succeeded, and even a failed
                // initialize leaves the opened device in m_Mpa.
                if (m_Mpa.ConstructionErrorList.Count != 0)
                {
                    // The transfer of the ErrorList from MPA to Physics is done in here
                    foreach (ConstructionError error in m_Mpa.ConstructionErrorList)
                    {
                        PhysicsTrace.Trace(m_TraceLevelHotplug, "MpaProxy.UseDevice construction error: " + error.Message);
                        // The device's report kind becomes ReportEnumType by numeric value, so the
                        // two enums must share their numbering for reports to mean the same thing.
                        var reportTypeInt = (int)error.WhichReport;
                        m_hadsErrorBuilder.insertConstructionReport((ReportEnumType)reportTypeInt, error.Message);
                    }
                }

                // Only a fully initialized device is added to the USB device list.
                if (success == true)
                {
                    HwCapsAdd(serialNumber);
                }

                return success;
            }
        }

        /// <summary>
        /// Clears the field before calling Close, so even when Close throws (the exception is
        /// swallowed) the proxy ends up empty and no later call reaches the closed device.
        /// </summary>
        private void RemoveDevice()
        {
            try
            {
                if (m_Mpa != null)
                {
                    IMpaInitialize unopenedMpa = m_Mpa;
                    m_Mpa = null;
                    unopenedMpa.Close();
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Removes the entry keyed by the device GUID string, the same key HwCapsAdd registered
        /// under; any failure is ignored.
        /// </summary>
        private void HwCapsRemove()
        {
            try
            {
                if (m_Mpa != null)
                {
                    IMpaInitialize unopenedMpa = m_Mpa;
                    UsbDevicesContainer.Instance.RemoveUsbDevicesInfo(unopenedMpa.UsbDeviceInfoGUID.ToString());
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Adds model and serial number to the device's own info table and registers it under the
        /// GUID string; an empty GUID skips registration.
        /// </summary>
        private void HwCapsAdd(string serialNumber)
        {
            try
            {
                if (m_Mpa != null)
                {
                    IMpaInitialize unopenedMpa = m_Mpa;
                    Hashtable hwTable = unopenedMpa.UsbDeviceInfo;
                    Guid id = unopenedMpa.UsbDeviceInfoGUID;
                    if (id != Guid.Empty)
                    {
                        // Type is added only when absent, so a value the device already set is
                        // kept.
                        if (!hwTable.Contains("Type"))
                        {
                            hwTable.Add("Type", USBDeviceType.PIM_MPA);
                        }

                        // Hashtable.Add throws when the key already exists, and the catch below
                        // then ends the method without registering the device.
                        hwTable.Add("DeviceModel", ModelName);
                        hwTable.Add("DeviceSerialNumber", serialNumber);

                        UsbDevicesContainer.Instance.AddUsbDevicesInfo(id.ToString(), hwTable);
                    }
                }
            }
            catch (Exception)
            { }
        }

        #endregion

        #region IMpa Members

        #region Control Methods

        /// <summary>
        /// Reports false with no device and otherwise defers to the device's own open state; no
        /// error is traced.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                lock (m_lock)
                {
                    if (m_Mpa == null)
                    {
                        return false;
                    }
                    return m_Mpa.IsOpen;
                }
            }
        }
        /// <summary>
        /// Every forwarding member below follows one pattern: under m_lock, call the device if
        /// present, otherwise trace an error and fall back.
        /// </summary>
        public void SetupTx(MpaTxResult[] steps)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.SetupTx(steps);
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.SetupTx failed, no device connected");
                }
            }
        }

        public void SetupTx(MpaTxResult step)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.SetupTx(step);
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.SetupTx failed, no device connected");
                }
            }
        }

        /// <summary>
        /// Takes the lock so the device cannot be closed by a hotplug remove between the null test
        /// and the call.
        /// </summary>
        public void GetTxCorrection(MpaTxUserSetting mpaTxUserSetting, out MpaTxResult mpaTxResult) 
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.GetTxCorrection(mpaTxUserSetting, out mpaTxResult);
                }
                else
                {
                    // The fallback still yields a usable result: defaults for the given setting
                    // plus a two-point flatness table from 1e6 to 6e9 Hz with all losses zero,
                    // i.e. a flat correction.
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.GetTxCorrection failed, no device connected");
                    // Now that we have default tables, we are going to need at least the RfFlatness table in Tx calibration..
                    mpaTxResult = new MpaTxResult();
                    mpaTxResult.SetToDefaults(mpaTxUserSetting);
                    mpaTxResult.RfFlatnessFreqTable = new double[] { 1e6, 6e9 };
                    mpaTxResult.RfFlatnessLossTable = new double[2];
                }
            }
        }
            
        public void SwTddTriggerState(bool tx)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.SwTddTriggerState(tx);
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.SwTddTriggerState failed, no device connected");
                }
            }
        }

        public void SetupRx(int[] sigInput, MpaPreampLevel[] preampLevel)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.SetupRx(sigInput, preampLevel);
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.SetupRx failed, no device connected");
                }
            }
        }

        public void SetupRx(int sigInput, MpaPreampLevel preampLevel)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.SetupRx(sigInput, preampLevel);
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.SetupRx failed, no device connected");
                }
            }
        }

        public void SetupRxWithTrigger(int[] sigInput, MpaPreampLevel[] preampLevel, double[] frequency, double[] triggerLevels)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.SetupRxWithTrigger(sigInput, preampLevel, frequency, triggerLevels);
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.SetupRxWithTrigger failed, no device connected");
                }
            }
        }

        public void SetupRxWithTrigger(int sigInput, MpaPreampLevel preampLevel, double frequency, double triggerLevel)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.SetupRxWithTrigger(sigInput, preampLevel, frequency, triggerLevel);
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.SetupRxWithTrigger failed, no device connected");
                }
            }
        }

        /// <summary>
        /// With no device the correction is 0.0, meaning no adjustment is applied.
        /// </summary>
        public double GetRxCorrection(double frequency, int inputPort, MpaPreampLevel preampLevel)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    return m_Mpa.GetRxCorrection(frequency, inputPort, preampLevel);
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.GetRxCorrection failed, no device connected");
                    return 0.0;
                }
            }
        }

        /// <summary>
        /// The fallback reports success with the low-noise preamp and leaves the ref arguments
        /// unchanged.
        /// </summary>
        public bool GetRxPreampAutoRange(double cf, ref double rmsPower, ref double peak2avg, ref double mixerOffset, out MpaPreampLevel preampLevel)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    return m_Mpa.GetRxPreampAutoRange(cf, ref rmsPower, ref peak2avg, ref mixerOffset, out preampLevel);
                }
                preampLevel = MpaPreampLevel.LowNoise_Preamp;
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.GetRxPreampAutoRange failed, no device connected");
                return true;
            }
        }

        /// <summary>
        /// Same fallback as the other overload, but there is no return value to report success.
        /// </summary>
        public void GetRxPreampAutoRange(double cf, double inputPower, out MpaPreampLevel preampLevel)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.GetRxPreampAutoRange(cf, inputPower, out preampLevel);
                    return;
                }
                preampLevel = MpaPreampLevel.LowNoise_Preamp;
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.GetRxPreampAutoRange failed, no device connected");
            }
        }

        /// <summary>
        /// A negative inputPath also takes the fallback even with a device present, and that path
        /// traces nothing.
        /// </summary>
        public void GetRxRfFlatnessTable(double freq, int inputPath, MpaPreampLevel preampLevel, out double[] freqTable, out double[] lossTable)
        {
            lock (m_lock)
            {
                if (m_Mpa != null && inputPath >= 0)
                {
                    m_Mpa.GetRxRfFlatnessTable(freq, inputPath, preampLevel, out freqTable, out lossTable);
                    return;
                }

                // return some reasonable values
                freqTable = new double[] { 1e7, 3e9, 6e9 };
                lossTable = new double[freqTable.Length];
            }
        }

        /// <summary>
        /// The fallback of -200 is returned as the noise level when no device is attached.
        /// </summary>
        public double GetDanl(double freqHz, double inputPowerdBm)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    return m_Mpa.GetDanl(freqHz, inputPowerdBm);
                }

                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.GetDanl failed, no device connected");
                return -200;
            }
        }
        #endregion Control Methods
        
        #region Status Methods and Properties

        /// <summary>
        /// Reading with no device reports compensation as on.
        /// </summary>
        public bool TxTempCompOn
        {
            get
            {
                lock (m_lock)
                {
                    if (m_Mpa != null)
                    {
                        return m_Mpa.TxTempCompOn;
                    }
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.TxTempCompOn failed, no device connected");
                    return true;
                }
            }
            set
            {
                lock (m_lock)
                {
                    if (m_Mpa != null)
                    {
                        m_Mpa.TxTempCompOn = value;
                    }
                    else
                    {
                        PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.TxTempCompOn failed, no device connected");
                    }
                }
            }
        }
        public bool RxTempCompOn
        {
            get
            {
                lock (m_lock)
                {
                    if (m_Mpa != null)
                    {
                        return m_Mpa.RxTempCompOn;
                    }
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.RxTempCompOn failed, no device connected");
                    return true;
                }
            }
            set
            {
                lock (m_lock)
                {
                    if (m_Mpa != null)
                    {
                        m_Mpa.RxTempCompOn = value;
                    }
                    else
                    {
                        PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.RxTempCompOn failed, no device connected");
                    }
                }
            }
        }
        public void UpdateTxTemperature()
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.UpdateTxTemperature();
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.UpdateTxTemperature failed, no device connected");
                }
            }
        }

        /// <summary>
        /// -1 is returned as the port when no device is attached; setting with no device is only
        /// traced.
        /// </summary>
        public int LoopbackPort
        {
            get
            {
                lock (m_lock)
                {
                    if (m_Mpa != null)
                    {
                        return m_Mpa.LoopbackPort;
                    }
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.LoopbackPort failed, no device connected");
                    return -1;
                }
            }
            set
            {
                lock (m_lock)
                {
                    if (m_Mpa != null)
                    {
                        m_Mpa.LoopbackPort = value;
                    }
                    else
                    {
                        PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.LoopbackPort failed, no device connected");
                    }
                }
            }
        }

        public void UpdateRxTemperature()
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.UpdateRxTemperature();
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.UpdateRxTemperature failed, no device connected");
                }
            }
        }

        /// <summary>
        /// The fallback value -999 is returned in place of a reading when no device is attached.
        /// </summary>
        public double ReadPowerDetector(int port, double frequency)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    return m_Mpa.ReadPowerDetector(port, frequency);
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.ReadPowerDetector failed, no device connected");
                return -999;
            }
        }
        #endregion Status Methods and Properties

        #region Miscellaneous Methods and Properties

        #region Debug Methods

        /// <summary>
        /// Write-only; unlike SetTraceLevel, this value is not remembered for a device attached
        /// later.
        /// </summary>
        public int LatchDebugLevel
        {
            set
            {
                lock (m_lock)
                {
                    if (m_Mpa != null)
                    {
                        m_Mpa.LatchDebugLevel = value;
                    }
                    else
                    {
                        PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.LatchDebugLevel failed, no device connected");
                    }
                }
            }
        }
        #endregion Debug Methods

        /// <summary>
        /// This calibration override, its getter and ClearCalOverrides do nothing, and the getter
        /// always returns 0.
        /// </summary>
        public void SetValueInCalibration(string cmd, double input)
        {
        }

        public double GetValueInCalibration(string cmd)
        {
            return 0;
        }

        public void ClearCalOverrides()
        {
        }

        public string GetAlignmentFileHistoryName()
        {
            return "AlignmentHistory_E6618A.txt";
        }

        #endregion Miscellaneous Methods and Properties

        #endregion IMpa Members

        #region IPimDiagAccess Members

        #region IPimObject Members
        /// <summary>
        /// Reports a pass without running any test or touching the log file.
        /// </summary>
        public bool RunSelfTest(string logFileName, bool closeLog)
        {
            return true;
        }
        #endregion IPimObject Members

        public int GetCalFileSize(int calFileNumber)
        {
            return 0;
        }

        /// <summary>
        /// Writes indices startindex up to but not including endindex, taking value[index -
        /// startindex]; for example start 5 and end 8 write value[0..2] to indices 5, 6, 7. The
        /// loop continues after a failed write, and the result is true only if every write
        /// succeeded, or when the range is empty.
        /// </summary>
        public bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value)
        {
            bool success = true;
            for (int index = startindex; index < endindex; index++)
            {
                success &= SetCalFileValue(fileN, index, value[index - startindex]);
            }
            return success;
        }

        /// <summary>
        /// Allocates exactly endindex - startindex entries, so an end below the start throws on
        /// allocation; with no device each entry stays 0 and the result is false.
        /// </summary>
        public bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value)
        {
            value = new double[endindex - startindex];
            bool success = true;
            for (int index = startindex; index < endindex; index++)
            {
                success &= GetCalFileValue(fileN, index, out value[index - startindex]);
            }
            return success;
        }

        public IDictionary<string, double> GetAllTestPoints()
        {
            return new Dictionary<string,double>();
        }

        public double MeasureTestPoint(string Name)
        {
            return 0;
        }

        public double GetTemperatorSensorShadowValue(string thermometerName)
        {
            return 0;
        }

        public ArrayList GetHardwareStatistics()
        {
            return new ArrayList();
        }

        public void StoreHardwareStatistics()
        {
        }

        public void DefaultHardwareStatistics(PhysicsHardwareStatistics.ResetHardwareStats arg) { }

        /// <summary>
        /// Returns null rather than an empty map, and GetCalFileIds does the same, so callers must
        /// test for null.
        /// </summary>
        public Hashtable GetCalFileMap(int pimCalFileOffsetMinimum, string prefix)
        {
            return null;
        }

        public List<int> GetCalFileIds(int pimCalFileOffsetMinimum, string prefix)
        {
            return null;
        }

        public string[] GetListOfThermometers()
        {
            return new string[0];
        }

        public IDictionary<int, string> GetAlignments(bool userOnly)
        {
            return new Dictionary<int,string>();
        }

        public IDictionary<int, AlignmentInstanceInformation> GetAlignmentInfos(bool userOnly)
        {
            return new Dictionary<int,AlignmentInstanceInformation>();
        }

        public bool RunSingleAlignment(int calId, int setup)
        {
            return false;
        }

        /// <summary>
        /// Fixed placeholders: temperature -999 and DateTime.MinValue.
        /// </summary>
        public void GetTimeandTemperatureOfAlignment(int calId, out double temperature, out DateTime time)
        {
            temperature=-999;
            time=DateTime.MinValue;
        }

        #region Assembly Header

        /// <summary>
        /// Dispatches on the numeric first field: the assembly id sends the whole string to the
        /// device, the chassis id sends only the serial number field, and an unparseable or other
        /// id returns false.
        /// </summary>
        public bool SetAssemblyHeader(string headerString)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    // Header string will have format "HwId,HwRev,Model,SerialNumber,Checksum,GPIBAddy,Description,UsbId", 
                    // if we are setting the chassis info, it will have form "HwId,,Model,SerialNumber,,,Name," 
                    var hs = headerString.Split(',');
                    int hardwareId;

                    if (!int.TryParse(hs[0], out hardwareId))
                    {
                        return false;
                    }                        

                    if (hardwareId == assemblyHwID)
                    {
                        return m_Mpa.SetAssemblyHeader(headerString);
                    }
                    else if (hardwareId == chassisHwID)
                    {
                        // hs[3] is the SerialNumber field of the format above; a header with fewer
                        // than four comma fields would throw here. The fixed 6155 is passed as the
                        // usbID argument.
                        return m_Mpa.SetChassisID(6155, hs[3], "E6618A Multiport Adapter");
                    }

                    return false;
                }

                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.SetAssemblyHeader failed, no device connected");
                return false;
            }
        }


        /// <summary>
        /// Builds nine comma-separated fields with blank revision, checksum and address and "-" for
        /// both dates; for example (99, "SN1", "MPA Module") gives "99,,E6618A,SN1,,,MPA
        /// Module,-,-", whose field 3 is what SetAssemblyHeader reads back.
        /// </summary>
        internal static string MakeChassisHeaderString(int hwID, string serialNumber, string assemblyName)
        {
            const string hardwareReversion = "";
            const string model = "E6618A";
            const string checksum = "";
            const string gpibAddress = "";
            StringBuilder sb = new StringBuilder();

            sb.Append(hwID.ToString()); // HwId, 
            sb.Append(",");
            sb.Append(hardwareReversion); // HwRev, 
            sb.Append(",");
            sb.Append(model); // Model, 
            sb.Append(",");
            sb.Append(serialNumber); // SerialNumber, // Chassis serial number
            sb.Append(",");
            sb.Append(checksum); // Checksum or blank, 
            sb.Append(",");
            sb.Append(gpibAddress); // GPIB Address or blank, 
            sb.Append(",");
            sb.Append(assemblyName); // Name, 
            sb.Append(",");
            sb.Append("-"); // Cal date , 
            sb.Append(",");
            sb.Append("-"); // Module date 
            return sb.ToString();

        }


        /// <summary>
        /// Element 0 is a chassis header built locally from the device serial number; only element
        /// 1 comes from the device, and the return value reflects that device read alone.
        /// </summary>
        public bool GetAssemblyHeader(out string[] headerString)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    headerString = new string[2];

                    headerString[0] = MakeChassisHeaderString(chassisHwID, m_Mpa.SerialNumber, "MPA Module");

                    return m_Mpa.GetAssemblyHeader(out headerString[1]);
                }

                headerString = new string[0];
                return false;
            }
        }

        public string AssemblyHeaderName
        {
            get 
            {
                lock (m_lock)
                {
                    if (m_Mpa != null)
                    {
                        return m_Mpa.AssemblyHeaderName;
                    }

                    PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.AssemblyHeaderName failed, no device connected");
                    return "";
                }
            }
        }

        /// <summary>
        /// Unlike SetAssemblyHeader, this passes the caller's usbID and description straight
        /// through.
        /// </summary>
        public bool SetChassisID(ushort usbID, string serialNumber, string description)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    return m_Mpa.SetChassisID(usbID, serialNumber, description);
                }

                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.SetChassisID failed, no device connected");
                return false;
            }
        }

        #endregion

        #region Cal Data and NVRAM Read/Write Methods

        /// <summary>
        /// The cal file read and write members throw instead of returning a fallback, so callers
        /// see a missing device as an exception.
        /// </summary>
        public void WriteEECalFileDirect(int fileN, int[] newData)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.WriteEECalFileDirect(fileN, newData);
                    return;
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.WriteEECalFileDirect failed, no device connected");
                throw new Exception("No Mpa connected");
            }

        }

        public void WriteCalFile(int fileN)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.WriteCalFile(fileN);
                    return;
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.WriteCalFile failed, no device connected");
                throw new Exception("No Mpa connected");
            }
        }

        public void ReadEECalFileDirect(int fileN, out int[] newData)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.ReadEECalFileDirect(fileN, out newData);
                    return;
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.ReadEECalFileDirect failed, no device connected");
                throw new Exception("No Mpa connected");
            }
        }

        public void ReadCalFile(int fileN)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    m_Mpa.ReadCalFile(fileN);
                    return;
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.ReadCalFile failed, no device connected");
                throw new Exception("No Mpa connected");
            }
        }

        /// <summary>
        /// Clearing and reloading are no-ops, so cal data changes only through the read and write
        /// members above.
        /// </summary>
        public void ClearCalFile(int fileN)
        {
        }

        public void ReloadCalData()
        {
        }

        #endregion

        #region FPGA Reprogram/Version Methods

        /// <summary>
        /// Board 0 is never reprogrammable, even with no device; any other index defers to the
        /// device, which takes no board argument.
        /// </summary>
        public bool IsFpgaReprogramable(int boardIndex)
        {
            lock (m_lock)
            {
                if (boardIndex == 0)
                {
                    return false;
                }

                if (m_Mpa != null)
                {
                    return m_Mpa.IsFpgaReprogramable();
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.IsFpgaReprogramable failed, no device connected");
                return false;
            }
        }

        /// <summary>
        /// Only board 1 is forwarded; any other board index, even with a device present, reaches
        /// the same trace and exception as a missing device.
        /// </summary>
        public void FpgaReprogram(int boardIndex, string srcFile)
        {
            lock (m_lock)
            {
                if (m_Mpa != null && boardIndex == 1)
                {
                    m_Mpa.FpgaReprogram(srcFile);
                    return;
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.FpgaReprogram failed, no device connected");
                throw new Exception("No Mpa connected");
            }
        }

        /// <summary>
        /// Uses a substring test on the text of assemblyHwID, so any id string containing those
        /// digits reprograms board 1, and that call throws when no device is attached.
        /// </summary>
        public bool FpgaReprogram(string hardwareId, string srcFile)
        {
            if (hardwareId.Contains(assemblyHwID.ToString()))
            {
                FpgaReprogram(1, srcFile);
                return true;
            }
            return false;
        }

        private string FormatVersion(UInt16 revision)
        {
            StringBuilder sb = new StringBuilder();
            Byte major = (Byte)((revision >> 12) & 0xF);
            Byte minor = (Byte)((revision >> 8) & 0xF);
            Byte build = (Byte)((revision >> 4) & 0xF);
            Byte special = (Byte)((revision >> 0) & 0xF);
            sb.Append(major.ToString("00") + "." + minor.ToString("00") + "." + build.ToString("00") + "." + special.ToString("00"));

            return sb.ToString();
        }

        /// <summary>
        /// boardIndex is ignored; the device reports a single version code.
        /// </summary>
        public string GetFPGAVersionCode(int boardIndex)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    UInt16 res = m_Mpa.GetFPGAVersionCode();
                    return FormatVersion(res);
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.GetFPGAVersionCode failed, no device connected");
                return "";
            }
        }

        public string GetFpgaFileExtension()
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    return m_Mpa.GetFpgaFileExtension();
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.GetFpgaFileExtension failed, no device connected");
                return "bit";
            }
        }

        #endregion

        #region General Purpose Methods, Properties, Events

        public IPimLatchAccess GetLatch(string latchName)
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                     // The device resolves latches by the prefixed name, so callers pass the name
                     // without the "RFIO8 " prefix; a found latch is wrapped in MpaLatchAccess.
                     latchName = "RFIO8 " + latchName;
                     IDiagLatchAccess latch = m_Mpa.GetLatch(latchName);
                     if (null == latch)
                     {
                        return null;
                     }
                   
                    return new MpaLatchAccess(latch);
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.GetLatch failed, no device connected");
                return null;
            }
        }

        public IEnumerable<int> GetSupportedCalFiles()
        {
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    return m_Mpa.GetSupportedCalFiles();
                }
                PhysicsTrace.Trace(TraceEventType.Error, "MpaProxy.GetSupportedCalFiles failed, no device connected");
                return new List<int>();
            }
        }

        /// <summary>
        /// Passes false to the device's name query; without a device an empty list is returned and
        /// nothing is traced.
        /// </summary>
        public IEnumerable<string> GetSupportedLatchNames()
        {
            var supportedNames = new List<string>();
            lock (m_lock)
            {
                if (m_Mpa != null)
                {
                    return m_Mpa.GetSupportedLatchNames(false);
                }
            }
            return supportedNames;
        }

        public bool SetCalFileValue(int fileN, int index, double value)
        {
            lock (m_lock)
            {
                if (m_Mpa == null)
                {
                    return false;
                }
                return m_Mpa.SetCalFileValue(fileN, index, value);
            }
        }

        /// <summary>
        /// value is set to 0 before locking so the out parameter is assigned on the false path; the
        /// device call takes it by ref and may leave it at 0.
        /// </summary>
        public bool GetCalFileValue(int fileN, int index, out double value)
        {
            value = 0;
            lock (m_lock)
            {
                if (m_Mpa == null)
                {
                    return false;
                }
                return m_Mpa.GetCalFileValue(fileN, index, ref value);
            }
        }

        #endregion

        #endregion IPimDiagAccess Members

        #region HotPlug

        public void GetCapabilities(ref HWCapabilitiesContainer container, HWConstructInfo info)
        {
        }

        /// <summary>
        /// Runs without m_lock and does nothing with no device; otherwise it adds the RFCPB source
        /// with its fixed delay, holdoff and level limits and appends RFCPB to the source list.
        /// </summary>
        public void GetCapability(HWCapability.CompleteEventArgs args)
        {
            if (m_Mpa == null)
            {
                return;
            }

            Hashtable table = args.TriggerProperties;
            if (table != null)
            {
                Hashtable properties = new Hashtable();
                properties.Add("DelayMax", 10.737418235);
                properties.Add("DelayMin", 0.0);
                properties.Add("DelaySupported", true);
                properties.Add("GlitchMaskMax", 10);
                properties.Add("GlitchMaskMin", 0.0);
                properties.Add("GlitchMaskSupported", false);
                properties.Add("HoldoffMax", 21.474836475);
                properties.Add("HoldoffMin", 0.0);
                properties.Add("HoldoffSupported", true);
                properties.Add("LevelMax", 24);
                properties.Add("LevelMin", -14);
                properties.Add("LevelSupported", true);
                properties.Add("SlopeSupported", false);
                // Hashtable.Add throws if RFCPB is already a key, for example when this method
                // runs twice on the same arguments.
                table.Add(TriggerSource.RFCPB, properties);
                TriggerSource[] currentSources = args.TriggerSourceList;
                TriggerSource[] triggerSourceList;
                // The list is copied into an array one longer with RFCPB last; for example [A, B]
                // becomes [A, B, RFCPB], and a null list becomes [RFCPB].
                if (currentSources == null)
                {
                    triggerSourceList = new TriggerSource[1] { TriggerSource.RFCPB };
                }
                else
                {
                    int length = currentSources.Length;
                    triggerSourceList = new TriggerSource[length + 1];
                    Array.Copy(currentSources, triggerSourceList, length);
                    triggerSourceList[length] = TriggerSource.RFCPB;
                }
                args.SetTriggerSourceList(triggerSourceList);
            }
        }

        /// <summary>
        /// A plain stored flag; no member here reads it.
        /// </summary>
        public bool IsMimoSupported
        {
            get { return m_IsMimoSupported; }
            set { m_IsMimoSupported = value; }
        }

        #endregion
    }
}
