// Stand-in for the simulated source module driver (PimVirtualSource): its output settings go to the
// simulated instrument's loopback (SimulatedInstrument), where the simulated receiver measures them.
using Agilent.ObtPhysics.Mpa;
using Agilent.ObtPhysics.Simulation;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualSource : SimulatedModule, IPimSource
    {
        private double m_Frequency = 1e9;
        private double m_Level = -10.0;
        private bool m_RfOn;

        public PimVirtualSource() : this("SIM0003S")
        {
        }

        protected PimVirtualSource(string serialNumber)
            : base(serialNumber, new[] { "70", "Source RF Board" }, new[] { "71", "Source Digital Board" })
        {
        }

        public override string ModelName
        {
            get { return "M9430A"; }
        }

        public override HwDeploymentType Type
        {
            get { return HwDeploymentType.Source; }
        }

        public IMpa Mpa { get; set; }

        /// <summary>The source starts with its RF output off; its trigger input is connected.</summary>
        public override void Initialize()
        {
            base.Initialize();
            SetOutput(m_Frequency, m_Level, false);
            SimulatedInstrument.SourceTriggerIn = SwTrigger;
        }

        public override void Shutdown()
        {
            SetOutput(m_Frequency, m_Level, false);
            SimulatedInstrument.SourceTriggerIn = null;
            base.Shutdown();
        }

        public double Frequency
        {
            get { return m_Frequency; }
        }

        public double Level
        {
            get { return m_Level; }
        }

        public bool RfOn
        {
            get { return m_RfOn; }
        }

        /// <summary>Sets the output frequency, level and RF state.</summary>
        public void SetOutput(double frequency, double level, bool rfOn)
        {
            m_Frequency = frequency;
            m_Level = level;
            m_RfOn = rfOn;
            SimulatedInstrument.SetSourceOutput(frequency, level, rfOn && !RfOutputFault);
        }
    }
}
