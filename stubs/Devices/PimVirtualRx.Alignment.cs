// Stand-in for the simulated receiver driver's alignments and noise figure mode.
namespace Agilent.ObtPhysics
{
    public partial class PimVirtualRx
    {
        public bool NoiseFigure { get; set; }

        /// <summary>The receiver's alignments, listed by name; they follow thermometer 0.</summary>
        protected override AlignmentInstanceInformation[] CreateAlignments()
        {
            return new[]
            {
                Alignment(2, "ReceiverAdcOffset", "Receiver", 1, false, 3.0, 24.0, 0),
                Alignment(3, "ReceiverFactoryFlatness", "Receiver", 3, true, 10.0, 8760.0, 0),
                Alignment(1, "ReceiverIfGain", "Receiver", 1, false, 2.0, 12.0, 0),
                Alignment(10, "TemperatureCorrections", "Corrections", 0, false, 1.0, 1.0, 0)
            };
        }
    }
}
