// Stand-in for the simulated source's cal files: the calibration values the CRFSServiceCommand request
// sets and reads, in three cal files.
namespace Agilent.ObtPhysics
{
    public partial class PimVirtualSource
    {
        private static readonly string[][] sm_CalFileLayout =
        {
            new[] { "Path corrections", "NoiseMagnitude", "NoisePhase", "NoisePath", "SourceMagnitude", "SourcePhase", "SourcePath",
                "YTFMagnitude", "YTFPhase", "YTFPath", "PretriggerMagnitude", "PretriggerPhase", "PretriggerPath", "RecalPretriggerWindow" },
            new[] { "YIG", "LowBandYigAmplitude", "LowBandYigScale", "HighBandYigAmplitude", "HighBandYigScale", "YigLinearity", "YigMarkerLead", "Wavelength" },
            new[] { "Timebase", "Timebase", "ABDelta" }
        };

        protected override string[][] CalFileLayout
        {
            get { return sm_CalFileLayout; }
        }
    }
}
