// Stand-in for the simulated source driver's alignments.
namespace Agilent.ObtPhysics
{
    public partial class PimVirtualSource
    {
        /// <summary>The source's alignments; they follow thermometer 1.</summary>
        protected override AlignmentInstanceInformation[] CreateAlignments()
        {
            return new[]
            {
                Alignment(1, "SourceLevel", "Source", 2, false, 3.0, 24.0, 1),
                Alignment(2, "SourceIqOffset", "Source", 2, false, 3.0, 24.0, 1)
            };
        }
    }
}
