// Stand-ins for the M9430A module drivers of the E6640A/E6650A and M9420A (PimB2Receiver, PimB2Source),
// the M9300A frequency reference (PimM9300aReference) and the PXI chassis (PimChassis), all simulated modules
// that keep their state in memory like the virtual ones.
using System;

namespace Agilent.ObtPhysics
{
    public class PimB2Receiver : PimVirtualRx
    {
        public PimB2Receiver(string address) : base("MY0001R")
        {
            Address = address;
        }

        /// <summary>True when the external reference the receiver expects is missing.</summary>
        public bool IsExtRefMissing
        {
            get { return false; }
        }

        /// <summary>Trigger latency between chassis in multiple-chassis operation, in seconds.</summary>
        public double SyncMultipleChassisLatency { get; set; }

        /// <summary>The frequency reference changed: the receiver reports the reference it now runs on.</summary>
        public void ReferenceStatusChangedHandler(object sender, EventArgs args)
        {
            PimM9300aReference reference = sender as PimM9300aReference;
            StatusReporter.SetFrequencyReferenceStatus(FrequencyReferenceType.FrequencyReferenceDefault,
                reference == null || reference.SetupStatus, reference == null || reference.SetupStatus, false);
        }
    }

    public class PimB2Source : PimVirtualSource, IPimLedControl
    {
        public PimB2Source(string address) : base("MY0001S")
        {
            Address = address;
        }

        public double SyncMultipleChassisLatency { get; set; }

        public void ReferenceStatusChangedHandler(object sender, EventArgs args)
        {
        }

        public void SetPhysicsAccessLed()
        {
        }
    }

    public partial class PimM9300aReference : SimulatedModule, IPimReference
    {
        /// <param name="name">Address of the M9300A.</param>
        /// <param name="controlsReference">This group controls the reference.</param>
        /// <param name="isSimulated">The driver runs in simulation.</param>
        public PimM9300aReference(string name, bool controlsReference, bool isSimulated)
            : base("MY0001F", new[] { "80", "Frequency Reference" })
        {
            Address = name;
        }

        public event EventHandler ReferenceStatusChange;

        public bool InitStatus { get; private set; }

        public bool SetupStatus { get; private set; }

        public override string ModelName
        {
            get { return "M9300A"; }
        }

        public override HwDeploymentType Type
        {
            get { return HwDeploymentType.Reference; }
        }

        public override void Open()
        {
            base.Open();
            InitStatus = true;
            SetupStatus = true;
        }

        public override void Initialize()
        {
            base.Initialize();
            ReferenceStatusChange?.Invoke(this, EventArgs.Empty);
        }
    }

    public partial class PimChassis : SimulatedModule
    {
        public PimChassis(bool controlsChassis, bool isSimulated) : base("MY0001C")
        {
            Address = "PXI0::CHASSIS1";
        }

        /// <summary>Empty when the chassis initialized, else what failed.</summary>
        public string InitStatus { get; private set; } = "";

        public bool SetMaxRPMTemperature(double temperature)
        {
            return true;
        }

        public override string ModelName
        {
            get { return "M9018B"; }
        }

        public override HwDeploymentType Type
        {
            get { return HwDeploymentType.Chassis; }
        }
    }
}
