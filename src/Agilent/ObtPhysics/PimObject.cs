using System.Diagnostics;

namespace Agilent.ObtPhysics
{
    /// <summary>
    /// Slot under which the HardwareManager keeps a module. FreqRef is the name some requests use for
    /// the frequency reference that the HardwareManager stores as Reference.
    /// </summary>
    public enum HwDeploymentType
    {
        Receiver,
        Source,
        Reference,
        /// <summary>
        /// FreqRef has the same value as Reference, so both names compare equal and a switch cannot
        /// have a case for each.
        /// </summary>
        FreqRef = Reference,
        Chassis,
        MpaProxy,
        ExternalRefSource
    }

    /// <summary>
    /// Physics instrument module (PIM): one piece of hardware the HardwareManager builds, opens,
    /// initializes and shuts down.
    /// </summary>
    public abstract partial class PimObject
    {
        /// <summary>Resource address of the module, e.g. "PXI::1".</summary>
        public string Address { get; set; }

        /// <summary>Location of the module, the hardware configuration group it belongs to.</summary>
        public string Location { get; set; }

        /// <summary>Name used in error reports.</summary>
        public virtual string Name
        {
            // ModelName, the separator, then Address; a null Address or ModelName adds nothing,
            // since string concatenation treats null as empty.
            get { return ModelName + HardwareManager.HardwareNamePrefixSeparator + Address; }
        }

        /// <summary>Where the module reports its status changes.</summary>
        public IStatusReporter StatusReporter { get; set; } = Agilent.ObtPhysics.StatusReporter.Instance;

        public abstract string ModelName { get; }

        public abstract string SerialNumber { get; }

        public abstract HwDeploymentType Type { get; }

        /// <summary>
        /// The HardwareManager builds, opens, initializes and shuts down a module, in that order.
        /// </summary>
        public abstract void Open();

        public abstract void Initialize();

        public abstract void Shutdown();

        public abstract bool FpgaVersionMismatch { get; }

        public abstract bool OFCalDataMissingFromEE { get; }

        /// <summary>
        /// Sets the trace level of this module's own tracing.
        /// </summary>
        public abstract void SetTraceLevel(SourceLevels debugLevelSource);
    }
}
