namespace Agilent.ObtPhysics
{
    /// <summary>What the hardware was constructed for.</summary>
    public class HWConstructInfo
    {
        /// <summary>
        /// The path exactly as given to BuildHardware, before any default file name or group suffix
        /// is applied.
        /// </summary>
        public string HadsPath { get; set; }

        public string InstrumentModelNumber { get; set; }

        /// <summary>Configuration name, e.g. "receiver".</summary>
        public string Family { get; set; }

        public string[] Options { get; set; }
    }

    /// <summary>Kind of frequency reference a status report is about.</summary>
    public enum FrequencyReferenceType
    {
        /// <summary>
        /// All three names share one value, so Internal and InternalFrontPanel compare equal to
        /// FrequencyReferenceDefault.
        /// </summary>
        FrequencyReferenceDefault,
        Internal = FrequencyReferenceDefault,
        InternalFrontPanel = FrequencyReferenceDefault
    }

    /// <summary>Registry settings of the physics.</summary>
    public sealed class RegistryAccess
    {
        private static readonly RegistryAccess sm_Instance = new RegistryAccess();

        private RegistryAccess()
        {
        }

        public static RegistryAccess Instance
        {
            get { return sm_Instance; }
        }
    }
}
