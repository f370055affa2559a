/*
 * Builds, wires up, initializes and tears down the instrument hardware objects for one
 * configuration, keeping one object per deployment type in a single map. A BuildHardware overload
 * picks a path by model number. The simulated path makes a virtual receiver and source. The
 * real-hardware paths read an XML config file (the M9420A/M9421A path also uses a PCI address) and
 * create receiver and source modules, plus a frequency reference and chassis where the path calls
 * for them. Each step appends its errors to a shared StringBuilder instead of stopping, and the
 * public entry points throw one exception holding all messages at the end. BindHardware gives the
 * receiver and source whatever Mpa proxy CreateHotPlugProxies has made, and StartHotPlugMonitor
 * needs that proxy. ShutdownHardware and HotPlugShutdown undo the build and the hot-plug setup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.ObtPhysics.Mpa;
using Agilent.ObtPhysics.HotPlug;
using Agilent.ObtPhysics.ModuleDriver;

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// This manages all the PimObjects that are active within the system.
    /// Different configurations produce different sets of pim objects.
    /// </summary>
    public class HardwareManager
    {

        /// <summary>
        /// Name encapsulation as seperator left and right. Also used to
        /// start the descriptor.
        /// </summary>
        public const string HardwareNamePrefixSeparator = "_";

        /// <summary>
        /// Set by each BuildHardware call from its arguments, passed to every capability query, and
        /// read by ShutdownHardware to decide whether to clear the driver-level modules, so a build
        /// must come before shutdown.
        /// </summary>
        public HWConstructInfo m_HWConstructInfo;
        private RegistryAccess m_RegistryAccess = RegistryAccess.Instance;
        /// <summary>
        /// Replaced with a fresh container by each BuildAndStoreHardwareCapabilites call and filled
        /// by the hardware objects through a ref parameter; GetHWCapabilitiesContainer returns
        /// whatever the last call produced.
        /// </summary>
        private HWCapabilitiesContainer m_hwCapabilities = new HWCapabilitiesContainer();
        /// <summary>
        /// Assigned only in BuildHardwareC20, from the config flag and a chassis match; other build
        /// paths leave its current value. Capability gathering copies it onto each ICapability
        /// object.
        /// </summary>
        bool IsMIMOSupported = false;
          
        /// <summary>
        /// Return all of the supported model numbers, Instruments and Modules   
        /// </summary>
        public static class SupportedModelNumbers
        {
                /// <summary>
                /// The first BuildHardware overload dispatches on E66SIM, E6640A and E6650A, and
                /// the overload taking PCI addresses on E66SIM, M9420A and M9421A; any other string
                /// yields an unsupported-model error.
                /// </summary>
                public const string ModelNumber_M9420A = "M9420A";
                public const string ModelNumber_M9421A = "M9421A";
                public const string ModelNumber_E6630A = "E6630A";
                public const string ModelNumber_E6640A = "E6640A";
                public const string ModelNumber_E6650A = "E6650A";
                public const string ModelNumber_E66SIM = "E66SIM";
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so the map must be empty, as ShutdownHardware
        /// leaves it, before a build adds to it again. CreateHotPlugProxies also adds the Mpa proxy
        /// here, so the proxy takes part in binding, initialization and shutdown.
        /// </summary>
        private Dictionary<HwDeploymentType, PimObject> m_hwMap =
            new Dictionary<HwDeploymentType, PimObject>();

        /// <summary>
        /// Return the Hardware by designation.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public PimObject GetHardware(HwDeploymentType type)
        {
            // Returns null rather than throwing when nothing of that type was built, e.g.
            // Reference when the frequency reference failed its init or setup checks.
            if (m_hwMap.ContainsKey(type))
            {
                return m_hwMap[type];
            }
            return null;
        }

        /// <summary>
        /// Return all the pim objects currently created.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<PimObject> GetAllHardware()
        {
            // Hands out the dictionary's live value collection, so it reflects later adds and
            // clears, and enumerating it while the map changes throws InvalidOperationException.
            return m_hwMap.Values.AsEnumerable();
        }

        /// <summary>
        /// Returns the PimReceiver
        /// </summary>
        /// <returns></returns>
        public IPimReceiver GetReceiver()
        {
            try
            {
                // A missing receiver gives a null cast and comes back as null; the catch fires
                // only when the stored object doesn't implement IPimReceiver. Callers such as
                // BindHardware therefore check for null.
                return (IPimReceiver)GetHardware(HwDeploymentType.Receiver);
            }
            catch
            {
                throw new Exception("No Receiver Available");
            }
        }

        /// <summary>
        /// Set to the created source module in both real-hardware build paths; simulated builds
        /// don't assign it.
        /// </summary>
        public IPimLedControl PimLedControl { get; private set; }
        

        /// <summary>
        /// Returns the PimSource
        /// </summary>
        /// <returns></returns>
        public IPimSource GetSource()
        {
            try
            {
                // Same contract as GetReceiver: null when no source exists, and an exception only
                // when the stored object is not an IPimSource.
                return (IPimSource)GetHardware(HwDeploymentType.Source);
            }
            catch
            {
                throw new Exception("No Source Available");
            }
        }

        /// <summary>
        /// Kept outside the map in real-hardware builds; in a simulated build it is the same object
        /// stored as Receiver. Null when its creation or open failed.
        /// </summary>
        private IPimReceiver m_virtualReceiver;

        public IPimReceiver GetVirtualReceiver()
        {
            return m_virtualReceiver;
        }

        /// <summary>
        /// Static, so the value is shared by every HardwareManager instance in the application
        /// domain.
        /// </summary>
        static bool m_DeferShutdown;
        /// <summary>
        /// Used to re-use the hardware if a specific application domain shutdown. Ensures
        /// non-shutdown of the hardware so external use of shutdown will suffice.
        /// </summary>
        public static bool DeferShutdown
        {
            get { return m_DeferShutdown; }
            set { m_DeferShutdown = value; }
        }

        /// <summary>
        /// Holds this value until a build sets it. BuildHardwareSim doesn't set it, so a simulated
        /// build keeps the previous group. OpenPim copies it onto each opened object's Location.
        /// </summary>
        private string m_HardwareConfigurationGroup = "LeftModules";

        /// <summary>
        /// Configuration group string such as defaultGroup, TRX1, TRX2 etc.
        /// </summary>
        public string HardwareConfigurationGroup
        {
            get { return m_HardwareConfigurationGroup; }
            private set { m_HardwareConfigurationGroup = value; }
        }

        /// <summary>
        /// Cleared at the start of every build and by ShutdownHardware; only a build helper
        /// returning true sets it.
        /// </summary>
        private bool m_HardwareVerified;
        /// <summary>
        /// True if the physical instruments on the hardware matches the driver list.
        /// </summary>
        public bool HardwareVerified
        {
            get { return m_HardwareVerified; }
            set { m_HardwareVerified = value; }
        }

        /// <summary>
        /// Build specific hardware into the hardware map.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="instrumentModel">E6630A</param>
        /// <param name="configName">receiver</param>
        /// <param name="options">options such as B2X</param>
        /// <param name="debugLevel"></param>
        /// 
        public void BuildHardware(string path, string instrumentModel,
            string configName, string[] options,
            int debugLevel)
        {
            // Collects every error message. Any text here at the end becomes one thrown exception,
            // even when the helper returned success.
            StringBuilder sb = new StringBuilder();
            m_HardwareVerified = false;

            // Rebuilt on every call, replacing the previous build's path, model, family and
            // options.
            m_HWConstructInfo = new HWConstructInfo();
            m_HWConstructInfo.HadsPath = path;
            m_HWConstructInfo.InstrumentModelNumber = instrumentModel;
            m_HWConstructInfo.Family = configName;
            m_HWConstructInfo.Options = options;

            SourceLevels srcLevel = PhysicsTrace.ConvertIntToTraceLevel(debugLevel);
            if (instrumentModel == SupportedModelNumbers.ModelNumber_E66SIM) 
            {
                // m_HardwareVerified is stored before the throw below, so a caller that catches
                // the exception can still read whether the helper succeeded.
                m_HardwareVerified = BuildHardwareSim(sb, srcLevel);
            }
            else if ((instrumentModel == SupportedModelNumbers.ModelNumber_E6640A) 
                || (instrumentModel == SupportedModelNumbers.ModelNumber_E6650A)) 
            {
                m_HardwareVerified = BuildHardwareObt2(path, sb, srcLevel);
            }
            else
            {
                // An unsupported model builds nothing and leaves m_HardwareVerified false.
                sb.Append(string.Format("ObtPhysics does not support the model number {0}", instrumentModel));
            }
            
            // Example: a chassis init failure adds text without clearing success, yet the build
            // still throws here, while m_HardwareVerified stays true.
            if (sb.Length > 0)
            {
                throw new Exception(sb.ToString());
            }
        }

        /// <summary>
        /// Same flow as the other overload but for the M9420A/M9421A family. Module addresses and
        /// the configuration group come from the first TRXAddress entry rather than the path, so
        /// the list must hold at least one entry.
        /// </summary>
        public void BuildHardware(string path, string instrumentModel,
            string configName, string[] options, List<ConstructionSpecifier> TRXAddress,
            int debugLevel)
        {
            StringBuilder sb = new StringBuilder();
            m_HardwareVerified = false;

            m_HWConstructInfo = new HWConstructInfo();
            m_HWConstructInfo.HadsPath = path;
            m_HWConstructInfo.InstrumentModelNumber = instrumentModel;
            m_HWConstructInfo.Family = configName;
            m_HWConstructInfo.Options = options;

            SourceLevels srcLevel = PhysicsTrace.ConvertIntToTraceLevel(debugLevel);
            if (instrumentModel == SupportedModelNumbers.ModelNumber_E66SIM) 
            {
                m_HardwareVerified = BuildHardwareSim(sb, srcLevel);
            }
            else if ((instrumentModel == SupportedModelNumbers.ModelNumber_M9420A)
                || (instrumentModel == SupportedModelNumbers.ModelNumber_M9421A))
            {
                m_HardwareVerified = BuildHardwareC20(path, sb, TRXAddress, srcLevel);
            }
            else
            {
                sb.Append(string.Format("ObtPhysics does not support the model number {0}", instrumentModel));
            }

            if (sb.Length > 0)
            {
                throw new Exception(sb.ToString());
            }
        }


        /// <summary>
        /// Builds a simulated hardware environment.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="debugLevelSource"></param>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        private bool BuildHardwareSim(StringBuilder sb, SourceLevels debugLevelSource)
        {
            // Builds a fixed virtual receiver and source. A failure to open one still lets the
            // other be tried, and true comes back only if both opened and were added.
            bool success = true;
            PimObject pim = null;

            pim = new PimVirtualRx();
            // OpenPim replaces this Location with the current configuration group, since it sets
            // Location on every object it opens.
            pim.Address = "PXI::1";
            pim.Location = "SLOT 1";
            if (OpenPim(pim, sb) == true)
            {
                m_hwMap.Add(HwDeploymentType.Receiver, pim);
                // In simulation the virtual receiver and the map's Receiver are the same object,
                // so GetVirtualReceiver and GetReceiver agree.
                m_virtualReceiver = (IPimReceiver)pim;
            }
            else
            {
                success = false;
            }

            pim = new PimVirtualSource();
            pim.Address = "PXI::3";
            pim.Location = "SLOT 3";
            if (OpenPim(pim, sb) == true)
            {
                m_hwMap.Add(HwDeploymentType.Source, pim);
            }
            else
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// build C20 M9420 modules
        /// </summary>
        /// <param name="path"></param>
        /// <param name="sb"></param>
        /// <returns></returns>
        private bool BuildHardwareC20(string path, StringBuilder sb, List<ConstructionSpecifier> TRXAddress, SourceLevels debugLevelSource)
        {
            // Only module-creation failures and failed opens of the reference or chassis clear
            // this. Other problems are reported only through sb, which still makes BuildHardware
            // throw.
            bool success = true;

            // Find the hwconfig file
            if (string.IsNullOrEmpty(path))
            {
                // Examples: null or empty becomes M9420AModule.config#TRX1, and C:\cfg\ becomes
                // C:\cfg\M9420AModule.config#TRX1; any other path is used as given.
                path = "M9420AModule.config#TRX1"; // Default value
            }
            else if (path.EndsWith("\\"))
            {
                path += "M9420AModule.config#TRX1"; // Default value
            }

            // Split off the extension added on for operation grouping
            string[] pieces = path.Split('#');

            // Path to parse is in the first segment
            string fileName = pieces[0];

            // Add a default group if none was specified
            string configGroup = pieces.Length > 1 ? pieces[1] : "defaultGroup";

            // Find the correct config group
            if (TRXAddress[0].PciDevice < 6) {
                // The group parsed after '#' is overridden by the PCI device number of the first
                // TRX address: below 6 gives TRX1, 6 to 10 TRX2, 11 to 14 TRX3, 15 and above TRX4.
                // For example, device 8 gives TRX2. Only the file name part of the path is still
                // used.
                configGroup = "TRX1";
            }
            else if (TRXAddress[0].PciDevice < 11) {
                configGroup = "TRX2";
            }
            else if (TRXAddress[0].PciDevice < 15) {
                configGroup = "TRX3";
            }
            else {
                configGroup = "TRX4";
            }

            // Stored before the file is read, so the virtual receiver created on a load failure,
            // and every object opened later, get this group as their Location.
            m_HardwareConfigurationGroup = configGroup;

            // Load the hwconfig file
            // We need the serialization anyway, so might as well just do it with a serializer
            // instead of using XmlDocument and XmlNode
            FileStream reader = null;
            AppConfig appConfig = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppConfig));
                // Any failure to open or parse the file is caught below, and the finally disposes
                // the stream in every case.
                reader = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                appConfig = (AppConfig)serializer.Deserialize(reader);
            }
            catch (Exception e)
            {
                // Couldn't load the physics config file
                string errorMsg = $"Error reading Physics configuration file {fileName}: {e.Message}.";
                sb.Append(errorMsg);
                PhysicsTrace.Trace(TraceEventType.Critical, errorMsg);
                // A virtual receiver is still attempted when the config can't be read; the method
                // then returns without building any real module.
                CreateVirtualRx(sb);
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
            }

            // Identify the configuration we are building hardware for
            B2Config b2Config = appConfig.HwConfigs
                .Cast<B2Config>()
                .FirstOrDefault(c => c != null && configGroup == c.M9430AGroup);

            // MIMO is only supported on the chassis named in the MIMO configuration
            MimoConfig mimoConfig = PimB2ModuleUtility.GetMimoConfig();
            // Both conditions are needed: with the flag true and MIMOChassisNumber 2 but PciBus 1,
            // MIMO ends up off.
            IsMIMOSupported = mimoConfig.MIMOModeFlag;
            if (TRXAddress[0].PciBus != mimoConfig.MIMOChassisNumber) {
                IsMIMOSupported = false;
            }

            // build the R and S module addresses from the PCI address of TRXAddress[0]
            string fmt = "PXI0::CHASSIS{0}::SLOT{1}::FUNC0::INSTR";
            // Example: PciBus 1 and PciDevice 2 give receiver PXI0::CHASSIS1::SLOT5::FUNC0::INSTR
            // and source PXI0::CHASSIS1::SLOT2::FUNC0::INSTR; the receiver is always three slots
            // above the source.
            string addrR = string.Format(fmt, TRXAddress[0].PciBus, (TRXAddress[0].PciDevice + 3));
            string addrS = string.Format(fmt, TRXAddress[0].PciBus, TRXAddress[0].PciDevice);

            // gets the address of M9300 module based on the PCI address and slot ordering on the chassis
            string addr9300A = ModuleUtility.GetPXIAddress("M9300");

            // overwrite the address of 9300 address in B2config with the one from ModuleUtility
            b2Config.M9300A = addr9300A;
            // The receiver and source addresses from the file are also replaced by the PCI-derived
            // ones. b2Config must have been found above, because a group with no matching entry
            // leaves it null.
            b2Config.M9430AR = addrR;
            b2Config.M9430AS = addrS;
            // Only a couple of agents associate with multiple instance queues.
            PhysicsServer.MultiQueueEnabled = !b2Config.SingleQueue;

            // Grab the rest of the configs for tracing and master/slave processing
            var configs = appConfig.HwConfigs.Cast<object>().Select(o => o as B2Config).ToArray();

            // Find the name of the module that should be used as the frequency reference
            var allConfigsGood = true;
            // Outside MIMO, allConfigsGood stays true and no legality check runs. Inside MIMO it
            // takes CheckE6640ReferenceMaster's answer for this group.
            if (IsMIMOSupported)
            {
                allConfigsGood = CheckE6640ReferenceMaster(configGroup, configs, b2Config, out bool areConfigsLegal);
                if (areConfigsLegal == false)
                {
                    string msg = "M9300A Reference control not legally assigned in configuration file: " + fileName;
                    PhysicsTrace.Trace(TraceEventType.Critical, msg);
                    sb.Append(msg);
                }
            }

            string name9300A = b2Config.M9300A;

            PimM9300aReference refModule = null;
            // With UsePse set, no real module is built and the simulated receiver and source are
            // used instead.
            if (!b2Config.UsePse)
            {
                if (IsMIMOSupported)
                {
                    // A simulated entry always passes false here; the same flag goes to the
                    // chassis constructor below.
                    allConfigsGood &= !b2Config.IsSimulated;
                    refModule = new PimM9300aReference(name9300A, allConfigsGood, b2Config.IsSimulated);
                    if (OpenPim(refModule, sb))
                    {
                        if (refModule.InitStatus && refModule.SetupStatus)
                        {
                            // The reference enters the map only when both init and setup
                            // succeeded. refModule stays non-null once constructed, so the
                            // receiver and source handlers are still attached to its
                            // ReferenceStatusChange event below.
                            m_hwMap.Add(HwDeploymentType.Reference, refModule);
                        }

                        if (refModule.InitStatus == false)
                        {
                            sb.Append("Frequency Reference: Failed to Initialize.,");
                            PhysicsTrace.Trace(TraceEventType.Critical, "Frequency Reference: Failed to Initialize.");
                        }

                        if (refModule.SetupStatus == false)
                        {
                            sb.Append("Frequency Reference: Failed to setup,");
                            PhysicsTrace.Trace(TraceEventType.Critical, "Frequency Reference: Failed to setup.");
                        }
                    }
                    else
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "Frequency Reference: Open to service Failed.");
                        success = false;
                    }

                    // On this path the chassis is built only for MIMO. It is added to the map once
                    // opened, even if its InitStatus reports a failure.
                    PimChassis chassis = new PimChassis(allConfigsGood, b2Config.IsSimulated);
                    if (OpenPim(chassis, sb))
                    {
                        m_hwMap.Add(HwDeploymentType.Chassis, chassis);
                        // An empty InitStatus string means the chassis initialized; any other text
                        // is appended to the errors as the reason.
                        if (chassis.InitStatus != "")
                        {
                            sb.Append("Chassis: Failed to Initialize. ");
                            sb.Append(chassis.InitStatus);
                            sb.Append(",");
                            PhysicsTrace.Trace(TraceEventType.Critical, chassis.InitStatus);
                        }

                        if (!chassis.SetMaxRPMTemperature(b2Config.MaxRPMTemperature))
                        {
                            // A failed max RPM temperature adjustment only adds a message; success
                            // is left unchanged.
                            sb.Append("Chassis: Failed to adjust max RPM temperature");
                        }
                    }
                    else
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "Chassis: Open to service Failed.");
                        success = false;
                    }
                }

                PimB2Receiver receiver = null;
                PimB2Source source = null;
                try
                {
                    // create PimB2Modules
                    PimB2ModuleUtility.CreatePimB2Modules(b2Config.M9430AR, b2Config.M9430AS, b2Config.DriverOptions, b2Config.IsSimulated,
                        out receiver, out source, debugLevelSource);
                }
                catch (Exception e)
                {
                    // The exception is recorded with the model number, and the receiver and source
                    // checks below still run.
                    success = false;
                    string errorMsg = string.Format("Error opening and initializing {0}: {1}", m_HWConstructInfo.InstrumentModelNumber, e.Message);
                    PhysicsTrace.Trace(TraceEventType.Critical, errorMsg);
                    sb.Append(errorMsg);
                }

                if (receiver != null)
                {
                    // Only outside MIMO is the receiver's reference status set from its own
                    // external-reference detection. In MIMO the reference module's
                    // ReferenceStatusChange event is wired to the receiver instead.
                    if (!IsMIMOSupported) {
                        //Find frequency reference status for nonMimo
                        receiver.StatusReporter.SetFrequencyReferenceStatus(
                            FrequencyReferenceType.FrequencyReferenceDefault,
                            !(receiver.IsExtRefMissing),
                            !(receiver.IsExtRefMissing),
                            false);
                    }
                    receiver.Location = m_HardwareConfigurationGroup;
                    // These latencies come from the MIMO configuration whether or not MIMO ended
                    // up enabled.
                    receiver.SyncMultipleChassisLatency = mimoConfig.MultipleChassisReceiverLatency;
                    if (refModule != null) {
                        // referenceStatusChanged event handling if ExReferenceStatusTracker available
                        refModule.ReferenceStatusChange += receiver.ReferenceStatusChangedHandler;
                    }
                    m_hwMap.Add(HwDeploymentType.Receiver, receiver);
                }
                else
                {
                    success = false;
                }
                if (source != null)
                {
                    source.Location = m_HardwareConfigurationGroup;
                    source.SyncMultipleChassisLatency = mimoConfig.MultipleChassisSourceLatency;
                    m_hwMap.Add(HwDeploymentType.Source, source);
                    // The source module doubles as the LED controller exposed through
                    // PimLedControl.
                    this.PimLedControl = source;

                    if (refModule != null)
                    {
                        refModule.ReferenceStatusChange += source.ReferenceStatusChangedHandler;
                    }
                }
                else
                {
                    success = false;
                }

                // The virtual receiver is created in addition to the real modules and kept outside
                // the map.
                CreateVirtualRx(sb);
            }
            else
            {
                // The result comes from the simulated build alone; legality messages appended
                // above can still make BuildHardware throw.
                success = BuildHardwareSim(sb, debugLevelSource);
            }
            return success;
        }

        /// <summary>
        /// Builds hardware for the E6640A and E6650A instruments.
        /// </summary>
        private bool BuildHardwareObt2(string path, StringBuilder sb, SourceLevels debugLevelSource)
        {
            bool success = true;

            // Find the file
            if (string.IsNullOrEmpty(path))
            {
                // Same path defaulting as BuildHardwareC20 but with the M9430A file name.
                path = "M9430AModule.config#TRX1"; // Default value
            }
            else if (path.EndsWith("\\"))
            {
                path += "M9430AModule.config#TRX1"; // Default value
            }

            // Split off the extension added on for operation grouping
            string[] pieces = path.Split('#');

            // Path to parse is in the first segment
            string fileName = pieces[0];

            // Add a default group if none was specified
            string configGroup = pieces.Length > 1 ? pieces[1] : "defaultGroup";

            // Unlike the C20 path, the group comes only from the path. For example, x.config#TRX3
            // builds TRX3, and a path without '#' builds the defaultGroup entry.
            m_HardwareConfigurationGroup = configGroup;

            // We need the serialization anyway, so might as well just do it with a serializer
            FileStream reader = null;
            AppConfig appConfig = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppConfig));
                reader = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                appConfig = (AppConfig)serializer.Deserialize(reader);
            }
            catch (Exception e)
            {
                // Couldn't load the physics config file
                string errorMsg = string.Format("Error reading Physics configuration file {0}: {1}.", fileName, e.Message);
                sb.Append(errorMsg);
                PhysicsTrace.Trace(TraceEventType.Critical, errorMsg);
                // As in the C20 path, a load failure leads only to the virtual receiver attempt.
                CreateVirtualRx(sb);
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
            }

            // Identify the configuration we are building hardware for
            B2Config b2Config = appConfig.HwConfigs
                .Cast<B2Config>()
                .FirstOrDefault(c => c != null && configGroup == c.M9430AGroup);

            // Only a couple of agents associate with multiple instance queues.
            PhysicsServer.MultiQueueEnabled = !b2Config.SingleQueue;

            // Grab the rest of the configs for tracing and master/slave processing
            var configs = appConfig.HwConfigs.Cast<object>().Select(o => o as B2Config).ToArray();

            // Find the name of the module that should be used as the frequency reference
            bool allConfigsGood = CheckE6640ReferenceMaster(configGroup, configs, b2Config, out bool areConfigsLegal);
            // The legality check runs on every build here, not only for MIMO. Exactly one TRX
            // entry marked CommonHwControlInstance is needed to avoid this message.
            if (areConfigsLegal == false)
            {
                string msg = "M9300A Reference control not legally assigned in configuration file: " + fileName;
                PhysicsTrace.Trace(TraceEventType.Critical, msg);
                sb.Append(msg);
            }

            string name9300A = b2Config.M9300A;

            if (b2Config.UsePse == false)
            {
                // On this path the reference and chassis are always built for real hardware; a
                // simulated entry forces false into both constructors.
                allConfigsGood &= !b2Config.IsSimulated;
                PimM9300aReference refModule = new PimM9300aReference(name9300A, allConfigsGood, b2Config.IsSimulated);
                if (OpenPim(refModule, sb))
                {
                    if (refModule.InitStatus && refModule.SetupStatus)
                    {
                        // A failed init or setup keeps the reference out of the map and only
                        // records messages; only a failed open clears success.
                        m_hwMap.Add(HwDeploymentType.Reference, refModule);
                    }

                    if (refModule.InitStatus == false)
                    {
                        sb.Append("Frequency Reference: Failed to Initialize.,");
                        PhysicsTrace.Trace(TraceEventType.Critical, "Frequency Reference: Failed to Initialize.");
                    }

                    if (refModule.SetupStatus == false)
                    {
                        sb.Append("Frequency Reference: Failed to setup,");
                        PhysicsTrace.Trace(TraceEventType.Critical, "Frequency Reference: Failed to setup.");
                    }
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "Frequency Reference: Open to service Failed.");
                    success = false;
                }

                PimChassis chassis = new PimChassis(allConfigsGood, b2Config.IsSimulated);
                if (OpenPim(chassis, sb))
                {
                    m_hwMap.Add(HwDeploymentType.Chassis, chassis);
                    if (chassis.InitStatus != "")
                    {
                        sb.Append("Chassis: Failed to Initialize. ");
                        sb.Append(chassis.InitStatus);
                        sb.Append(",");
                        PhysicsTrace.Trace(TraceEventType.Critical, chassis.InitStatus);
                    }

                    if (!chassis.SetMaxRPMTemperature(b2Config.MaxRPMTemperature))
                    {
                        sb.Append("Chassis: Failed to adjust max RPM temperature");
                    }
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "Chassis: Open to service Failed.");
                    success = false;
                }

                PimB2Receiver receiver = null;
                PimB2Source source = null;
                try
                {
                    // create PimB2Modules
                    PimB2ModuleUtility.CreatePimB2Modules(b2Config.M9430AR, b2Config.M9430AS, b2Config.DriverOptions, b2Config.IsSimulated,
                        out receiver, out source, debugLevelSource);
                }
                catch (Exception e)
                {
                    success = false;
                    string errorMsg = string.Format("Error opening and initializing M9430A: {0}", e.Message);
                    PhysicsTrace.Trace(TraceEventType.Critical, errorMsg);
                    sb.Append(errorMsg);
                }

                // The receiver and source get only their Location here. There is no reference
                // event wiring, frequency-reference status or latency setup as in the C20 path.
                if (receiver != null)
                {
                    receiver.Location = m_HardwareConfigurationGroup;
                    m_hwMap.Add(HwDeploymentType.Receiver, receiver);
                }
                else
                {
                    success = false;
                }
                if (source != null)
                {
                    source.Location = m_HardwareConfigurationGroup;
                    m_hwMap.Add(HwDeploymentType.Source, source);
                    this.PimLedControl = source;
                }
                else
                {
                    success = false;
                }

                CreateVirtualRx(sb);
            }
            else
            {
                success = BuildHardwareSim(sb, debugLevelSource);
            }
            return success;
        }

        /// <summary>
        /// Creates a virtual receiver. Used for Noise correction if nothing explicit exists.
        /// </summary>
        private void CreateVirtualRx(StringBuilder sb)
        {
            //The virtual receiver is built for noise fix purposes so we no longer
            //create a separate TRx slot for it.
            try
            {
                // Replaces any previous virtual receiver. It is never added to the map, so
                // BindHardware, InitHardware and ShutdownHardware don't reach it unless a
                // simulated build stored the same object there.
                m_virtualReceiver = new PimVirtualRx();

                if (!OpenPim((PimObject)m_virtualReceiver, sb))
                {
                    // OpenPim already put the open error in sb. The field is nulled so
                    // GetVirtualReceiver never returns an object that failed to open.
                    m_virtualReceiver = null;
                }
            }
            catch (Exception e)
            {
                sb.Append("CreateVirtualRx: Failed " + e.Message);
                m_virtualReceiver = null;
            }
        }

        /// <summary>
        /// Counts the entries whose group contains TRX and that set CommonHwControlInstance;
        /// exactly one such entry makes the configuration legal. The result is this group's own
        /// flag for default groups or legal configurations, otherwise true only for TRX1. Example:
        /// with TRX1 and TRX2 both marked, the count is 2 and the configuration is illegal, so TRX1
        /// gets true and TRX2 false. With only TRX2 marked, the count is 1, so TRX2 gets true and
        /// TRX1 false.
        /// </summary>
        private bool CheckE6640ReferenceMaster(string configGroup, B2Config[] allConfigs, B2Config b2Config, out bool legalConfig)
        {
            bool allConfigsGood;

            int refCount = 0;
            foreach (B2Config config in allConfigs)
            {
                // Null entries come from list elements that were not B2Config and are skipped.
                if ((config != null) && config.M9430AGroup.Contains("TRX") && config.CommonHwControlInstance)
                {
                    refCount++;
                }
            }

            // when refCount is equal to 1, this is a legal config.
            legalConfig = (refCount == 1);

            if (configGroup.Contains("default"))
            {
                //Safety feature in the case of no association at all
                allConfigsGood = b2Config.CommonHwControlInstance;
            }
            else if (legalConfig)
            {
                allConfigsGood = b2Config.CommonHwControlInstance;
            }
            else
            {
                allConfigsGood = configGroup == "TRX1";
            }
            return allConfigsGood;
        }

        /// <summary>
        /// Looks for the usb mpa assignment files in the Obt Physics Config directory
        /// and sets the mpa config accordingly
        /// </summary>
        /// <param name="configurationGroup"></param>
        private void FindUsbMpaAssignment(string configurationGroup)
        {
            // Maps the group to a zero-based hardware index: defaultGroup and TRX1 give 0, TRX2
            // gives 1, TRX3 gives 2, TRX4 gives 3, and any other name falls back to 0.
            int hwNumber = 0;

            if (configurationGroup == "defaultGroup")
            {
                hwNumber = 0;
            }
            else if (configurationGroup == "TRX1")
            {
                hwNumber = 0;
            }
            else if (configurationGroup == "TRX2")
            {
                hwNumber = 1;
            }
            else if (configurationGroup == "TRX3")
            {
                hwNumber = 2;
            }
            else if (configurationGroup == "TRX4")
            {
                hwNumber = 3;
            }

            UsbMpaAssignment usbMpaAssignment;
            // The error string is only traced; the serial number and options from the out
            // assignment are used whether or not an error came back.
            string error = UsbMpaAssignment.GetUsbAssignment(
                MpaConfigManager.GetXConfigFileFolder(), hwNumber, out usbMpaAssignment);

            //some work around in case we didn't get the MPA assignment of this module
            //due to some reason in UsbMpaAssignment
            if (error.Length > 0)
            {
                PhysicsTrace.Trace(TraceEventType.Information, "Mpa config not found, using defaults. Error = " + error);
            }

            // Fills m_mpaConfig, which StartHotPlugMonitor reads right after this call.
            m_mpaConfig.SerialNumber = usbMpaAssignment.SerialNumber;
            m_mpaConfig.HwId = 156702731; //156.70273Mhz
            bool extraTracing = false;
            string deviceOptions = usbMpaAssignment.DeviceOptions;
            if (deviceOptions != null)
            {
                // Extra tracing is on only when the device options text contains ExtraTracing;
                // null options leave it off.
                extraTracing = deviceOptions.Contains("ExtraTracing");
                Trace.WriteLineIf(extraTracing, "USB Mpa Assignment: " + usbMpaAssignment.SerialNumber);
            }

            m_mpaConfig.ExtraTracing = extraTracing;
        }

        /// <summary>
        /// Sets Location to the current configuration group on every object it opens, replacing any
        /// earlier value, then opens it. Open failures are not thrown: the name and message are
        /// appended to sb as "Name: Can't Open. message," and false is returned.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        private bool OpenPim(PimObject pim, StringBuilder sb)
        {
            bool success = true;
            try
            {
                pim.Location = m_HardwareConfigurationGroup;
                pim.Open();
            }
            catch (Exception e)
            {
                sb.Append(pim.Name);
                sb.Append(": Can't Open. ");
                sb.Append(e.Message);
                sb.Append(",");
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Bind all hardware objects to their basic connections (Mpa and StatusReceiver).
        /// </summary>
        public void BindHardware()
        {
            // Every mapped object gets the singleton status reporter, including the Mpa proxy when
            // present. A failure on one is recorded and the loop continues.
            IStatusReporter statusReporter = StatusReporter.Instance;
            StringBuilder sb = new StringBuilder();

            foreach (KeyValuePair<HwDeploymentType, PimObject> kp in m_hwMap)
            {
                try
                {
                    kp.Value.StatusReporter = statusReporter;
                }
                catch (Exception e)
                {
                    sb.Append(kp.Value.Name);
                    sb.Append(": ");
                    sb.Append(e.Message);
                    sb.Append(",");
                }
            }

            try
            {
                // Mpa is the proxy from CreateHotPlugProxies, or null if that hasn't run, in which
                // case null is assigned. GetReceiver returns the map's receiver, not the separate
                // virtual one.
                IPimReceiver receiver = GetReceiver();
                if (receiver != null) receiver.Mpa = this.Mpa; // setting Mpa for Virtual Receiver broke noise correction

                IPimSource source = GetSource();
                if (source != null) source.Mpa = this.Mpa;
            }
            catch (Exception e)
            {
                sb.Append(@"Bind Mpa");
                sb.Append(": ");
                sb.Append(e.Message);
                sb.Append(",");
            }
            if (sb.Length > 0)
            {
                throw new Exception(sb.ToString());
            }
        }

        /// <summary>
        /// Handle Initialization of Hardware.
        /// </summary>
        public void InitHardware()
        {
            // Initializes each mapped object in the map's enumeration order, continues past
            // failures, and throws once with every "Name: message," entry.
            StringBuilder sb = new StringBuilder();

            foreach (KeyValuePair<HwDeploymentType, PimObject> kp in m_hwMap)
            {
                try
                {
                    kp.Value.Initialize();
                }
                catch (Exception e)
                {
                    sb.Append(kp.Value.Name);
                    sb.Append(": ");
                    sb.Append(e.Message);
                    sb.Append(",");
                }
            }

            if (sb.Length > 0)
            {
                throw new Exception(sb.ToString());
            }
        }

        /// <summary>
        /// Set PIM trace levels after parsing. This is needed because the level is
        /// part of the configuration so we need to wait until configured.
        /// </summary>
        /// <param name="debugLevelSource"></param>
        public void SetPimTraceLevel(SourceLevels debugLevelSource)
        {
            // Unlike the other loops, failures here are only traced and never thrown.
            foreach (var kp in m_hwMap)
            {
                try
                {
                    kp.Value.SetTraceLevel(debugLevelSource);
                }
                catch (Exception e)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "Error setting Pim Trace Level: " + e.Message);
                }
            }
        }

        public void CheckForExplictErrors(HadsErrorBuilder hadsErrorBuilder)
        {
            // Each report is inserted at most once, however many objects are affected. Chassis and
            // reference objects are left out of the FPGA check but still count for missing factory
            // calibration data.
            bool fpgaVersionMismatch = false;
            bool missingOFCalData = false;
            foreach (var kp in m_hwMap)
            {
                PimObject pim = kp.Value;
                if (!(pim is PimChassis) && !(pim is IPimReference) && pim.FpgaVersionMismatch) fpgaVersionMismatch = true;

                if (pim.OFCalDataMissingFromEE) missingOFCalData = true;
            }

            if (fpgaVersionMismatch) hadsErrorBuilder.insertConstructionReport(ReportEnumType.FpgaVersionMismatch,
                 "Unexpected FPGA versions found");
            if (missingOFCalData) hadsErrorBuilder.insertConstructionReport(ReportEnumType.MissingOFCalDataFromEE,
                 "Unable to load Factory data from modules");
        }

        public void BuildAndStoreHardwareCapabilites()
        {
            // Starts from an empty container so repeated calls don't accumulate. The receiver
            // contributes first, falling back to the virtual receiver when the map has none. The
            // loop then adds every other ICapability object, skipping the receiver so it isn't
            // queried twice.
            m_hwCapabilities = new HWCapabilitiesContainer();
            PimObject pimReceiver = GetReceiver() as PimObject;

            if (pimReceiver == null)
            {
                Trace.WriteLine("No Receiver constructed, gathering no-crash hwcapabilities");
                pimReceiver = GetVirtualReceiver() as PimObject;
            }

            (pimReceiver as ICapability).IsMimoSupported = IsMIMOSupported;
            (pimReceiver as ICapability).GetCapabilities(ref m_hwCapabilities, m_HWConstructInfo);

            foreach (PimObject pimObj in GetAllHardware())
            {
                if (pimObj == pimReceiver)
                {
                    continue;
                }

                var pimCapability = pimObj as ICapability;

                if (pimCapability != null)
                {
                    pimCapability.IsMimoSupported = IsMIMOSupported;
                    pimCapability.GetCapabilities(ref m_hwCapabilities, m_HWConstructInfo);
                }
            }
        }

        public void ShutdownHardware()
        {
            // Invalidate configured state.
            m_HardwareVerified = false;

            StringBuilder sb = new StringBuilder();
            // Shuts down each object, recording failures and continuing. The map is cleared
            // afterward even if some shutdowns failed.
            foreach (KeyValuePair<HwDeploymentType, PimObject> kp in m_hwMap)
            {
                try
                {
                    kp.Value.Shutdown();
                }
                catch (Exception e)
                {
                    sb.Append(kp.Value.Name);
                    sb.Append(": ");
                    sb.Append(e.Message);
                    sb.Append(",");
                }
            }

            // Clear the driver level PimB2Modules.
            if ((m_HWConstructInfo.InstrumentModelNumber == SupportedModelNumbers.ModelNumber_E6640A)
                || (m_HWConstructInfo.InstrumentModelNumber == SupportedModelNumbers.ModelNumber_E6650A) ||
                (m_HWConstructInfo.InstrumentModelNumber == SupportedModelNumbers.ModelNumber_M9420A) ||
                (m_HWConstructInfo.InstrumentModelNumber == SupportedModelNumbers.ModelNumber_M9421A))
            {
                PimB2ModuleUtility.ClearPimB2Modules();
            }

            // Clearing lets the next build Add the same keys again. The Mpa proxy leaves the map
            // here, but m_MpaProxy still holds it until HotPlugShutdown, so CreateHotPlugProxies
            // won't re-add it before then.
            m_hwMap.Clear();

            if (sb.Length > 0)
            {
                throw new System.Exception(sb.ToString());
            }
        }

        /// <summary>
        /// Returns the container from the last capability build, or the empty one made with the
        /// field if none has run.
        /// </summary>
        public HWCapabilitiesContainer GetHWCapabilitiesContainer
        {
            get
            {
                return m_hwCapabilities;
            }
        }

        /// <summary>
        /// Return the deployment type name of the given hardware object.
        /// </summary>
        /// <param name="hwObject"></param>
        /// <returns></returns>
        public string GetPrefix(PimObject hwObject)
        {
            // Example: the receiver object yields Receiver, and an object not in the map yields an
            // empty string. This name is the prefix GetSupportModule matches against.
            if (m_hwMap.ContainsValue(hwObject))
            {
                return m_hwMap.First(kp => kp.Value == hwObject).Key.ToString();
            }
            return "";
        }

        /// <summary>
        ///  Return the support module based strictly on the 'raw' prefix.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public PimObject GetSupportModule(string name)
        {
            // Tries each deployment-type name, in the order Enum.GetNames returns them, as a
            // case-insensitive prefix of name. Returns that type's object, which may be null if
            // none was built; an unmatched name throws.
            var names = Enum.GetNames(typeof(HwDeploymentType));
            foreach (var n in names)
            {
                if (CheckPrefix(name, n))
                    return GetHardware((HwDeploymentType)Enum.Parse(typeof(HwDeploymentType), n));
            }
            throw new Exception("Unknown name: " + name);
        }

        public PimObject GetSupportModule(string name, out string nameWithNoPrefix)
        {
            // Same lookup, also returning what follows the prefix and one separator character;
            // e.g. receiver_Gain matches Receiver and yields Gain.
            var names = Enum.GetNames(typeof(HwDeploymentType));
            foreach (var n in names)
            {
                if (CheckPrefix(name, n, out nameWithNoPrefix))
                    return GetHardware((HwDeploymentType)Enum.Parse(typeof(HwDeploymentType), n));
            }
            nameWithNoPrefix = "";
            throw new Exception("Unknown name: " + name);
        }

        /// <summary>
        /// Returns true if prefix is the start of the specified name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        private bool CheckPrefix(string name, string prefix)
        {
            var length = prefix.Length;
            // Compares only the first prefix-length characters, ignoring case; a name shorter than
            // the prefix fails the compare.
            return (String.Compare(name, 0, prefix, 0, length, true) == 0);
        }

        /// <summary>
        /// Returns true if prefix is the start of the specified name out
        /// returns the much needed string past the prefix.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        private bool CheckPrefix(string name, string prefix, out string nameWithNoPrefix)
        {
            var length = prefix.Length;
            bool stringMatch = (String.Compare(name, 0, prefix, 0, length, true) == 0);

            // The name must extend past the prefix by at least one character, which is dropped
            // whatever it is, before the remainder is taken.
            if (stringMatch)
            {
                // Adding 1 to length because there is an underscore after the prefix
                nameWithNoPrefix = name.Substring(prefix.Length + 1);
                return stringMatch;
            }
            // On no match the full name comes back unchanged.
            nameWithNoPrefix = name;
            return stringMatch;
        }

        /// <summary>
        /// Starts with defaults and is overwritten by FindUsbMpaAssignment before each hot-plug
        /// start.
        /// </summary>
        private ProxyDeviceConfig m_mpaConfig = new ProxyDeviceConfig(156702731, "-");


        public Agilent.ObtPhysics.Mpa.IMpa Mpa
        {
            get { return m_MpaProxy; }
        }
        /// <summary>
        /// Created by CreateHotPlugProxies, exposed through Mpa, and nulled by HotPlugShutdown.
        /// </summary>
        private MpaProxy m_MpaProxy;
        private HotPlugMonitor m_HotPlugMonitor;

        /// <summary>
        /// method to Create  HotPlugProxies to proxy real devices is hotplug situations  
        /// </summary>
        public void CreateHotPlugProxies()
        {
            // The null check makes repeated calls harmless while a proxy exists. After
            // HotPlugShutdown a new proxy is made and added, which needs ShutdownHardware to have
            // removed the old MpaProxy key first.
            if (m_MpaProxy == null) 
            {
                m_MpaProxy = new MpaProxy();
                m_hwMap.Add(HwDeploymentType.MpaProxy, m_MpaProxy);
            }
        }

        public void StartHotPlugMonitor(HadsErrorBuilder hadsErrorBuilder)
        {
            // Needs CreateHotPlugProxies to have run, since the tracing flag is set on m_MpaProxy.
            // Configuration is set first, then the group's USB assignment fills m_mpaConfig, then
            // the monitor is created and initialized.
            MpaProxy.SetConfiguration(GetE6618ConfigDirectory(), hadsErrorBuilder);
            FindUsbMpaAssignment(HardwareConfigurationGroup);
            m_MpaProxy.DetailedHotplugTracing = m_mpaConfig.ExtraTracing;
            m_HotPlugMonitor = new HotPlugMonitor(m_MpaProxy);
            if (!m_HotPlugMonitor.Init())
            {
                // On init failure a construction report is added and the method returns early.
                // PhysicsHotplugLock.Startup is left unchanged, and the failed monitor stays
                // referenced for HotPlugShutdown.
                hadsErrorBuilder.insertConstructionReport(ReportEnumType.CONSTRUCT_NOT_OPEN, "USB hot plug monitor failed to initialize");
                return;
            }
            // Devices are selected by the hardware id and serial number that FindUsbMpaAssignment
            // stored.
            m_HotPlugMonitor.SelectAndRefreshDevices(m_mpaConfig.HwId, m_mpaConfig.SerialNumber);
            PhysicsHotplugLock.Startup = false;
        }

        private string GetE6618ConfigDirectory()
        {
            return MpaConfigManager.GetDefaultE6618ConfigPath();
        }

        public void HotPlugShutdown()
        {
            // Only call shutdown if a monitor exists.
            if (m_HotPlugMonitor != null)
            {
                // Nulled after shutdown so a second call does nothing.
                m_HotPlugMonitor.Shutdown();
                m_HotPlugMonitor = null;
            }
            // Make sure the MpaProxy object isn't pointing at real Mpa
            m_MpaProxy = null;
        }
    }
}
