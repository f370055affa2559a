// Stand-in for the simulated receiver module driver (PimVirtualRx): measures the simulated instrument's
// input (SimulatedInstrument). It reports IsSimulation false, so the measurement paths run.
using System.Collections.Generic;
using Agilent.ObtPhysics.Mpa;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualRx : SimulatedModule, IPimReceiver
    {
        public PimVirtualRx() : this("SIM0001R")
        {
        }

        protected PimVirtualRx(string serialNumber)
            : base(serialNumber, new[] { "60", "Receiver RF Board" }, new[] { "61", "Receiver Digital Board" })
        {
        }

        public override string ModelName
        {
            get { return "M9430A"; }
        }

        public override HwDeploymentType Type
        {
            get { return HwDeploymentType.Receiver; }
        }

        public IMpa Mpa { get; set; }

        public bool IsSimulation
        {
            get { return false; }
        }

        /// <summary>Capture memory segments that acquisitions hold.</summary>
        protected readonly List<object> m_CaptureSegments = new List<object>();

        public void FreeCaptureMemorySegment(object captureSegment)
        {
            lock (m_CaptureSegments)
            {
                m_CaptureSegments.Remove(captureSegment);
            }
        }
    }
}
