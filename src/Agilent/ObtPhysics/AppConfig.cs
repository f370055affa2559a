using System.Xml.Serialization;

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// The hardware configuration file (M9430AModule.config, M9420AModule.config), read with XmlSerializer:
    /// one B2Config per configuration group.
    /// </summary>
    [XmlRoot("AppConfig")]
    public class AppConfig
    {
        /// <summary>
        /// Declared as object[], yet B2Config is the only item type mapped, so every element read
        /// from the file is a B2Config. The hardware builds rely on that when they apply
        /// Cast&lt;B2Config&gt;() to this array.
        /// </summary>
        [XmlArray("HwConfigs")]
        [XmlArrayItem("B2Config", typeof(B2Config))]
        public object[] HwConfigs { get; set; }
    }

    /// <summary>Modules of one configuration group (TRX1..TRX4) and how they are driven.</summary>
    public class B2Config
    {
        /// <summary>Configuration group name, e.g. TRX1.</summary>
        public string M9430AGroup { get; set; }

        /// <summary>Address of the M9300A frequency reference.</summary>
        public string M9300A { get; set; }

        /// <summary>Address of the receiver module.</summary>
        public string M9430AR { get; set; }

        /// <summary>Address of the source module.</summary>
        public string M9430AS { get; set; }

        /// <summary>Driver option string handed to the module drivers.</summary>
        public string DriverOptions { get; set; }

        /// <summary>The module drivers run in simulation.</summary>
        public bool IsSimulated { get; set; }

        /// <summary>Use the simulated modules (PSE) instead of the module drivers.</summary>
        public bool UsePse { get; set; }

        /// <summary>This group controls the hardware shared by all groups (reference, chassis).</summary>
        public bool CommonHwControlInstance { get; set; }

        /// <summary>The host runs a single request queue.</summary>
        public bool SingleQueue { get; set; }

        /// <summary>Chassis temperature at which the fans run at full speed.</summary>
        public double MaxRPMTemperature { get; set; }
    }

    /// <summary>Multiple-chassis (MIMO) configuration.</summary>
    public class MimoConfig
    {
        /// <summary>
        /// MIMO is on only when this is set and the first TRX address sits on the PCI bus given by
        /// MIMOChassisNumber.
        /// </summary>
        public bool MIMOModeFlag { get; set; }

        /// <summary>PCI bus of the chassis that MIMO runs on.</summary>
        public int MIMOChassisNumber { get; set; }

        /// <summary>
        /// Handed to the receiver as SyncMultipleChassisLatency in the M9420A/M9421A build.
        /// </summary>
        public double MultipleChassisReceiverLatency { get; set; }

        /// <summary>
        /// Handed to the source as SyncMultipleChassisLatency in the M9420A/M9421A build.
        /// </summary>
        public double MultipleChassisSourceLatency { get; set; }
    }
}
