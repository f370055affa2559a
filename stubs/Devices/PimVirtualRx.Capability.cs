// Stand-in for the simulated receiver module driver (PimVirtualRx): the capabilities it reports, to the
// capability container at construction and to HWCapability requests.
using System.Collections;
using Agilent.Physics;
using Agilent.SAPhysics.HWCapability;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualRx
    {
        public const double MinFrequency = 1e6;
        public const double MaxFrequency = 6e9;
        /// <summary>Highest I/Q sample rate; the others are its decimations by powers of two.</summary>
        public const double MaxSampleRate = 200e6;
        public const int MaxIQPoints = 1 << 26;
        public const double MaxRFInputLevel = 30.0;

        private static readonly TriggerSource[] sm_Triggers = { TriggerSource.Immediate, TriggerSource.HWTriggerIn };

        /// <summary>Immediate takes no settings; the hardware trigger input takes a delay and a slope.</summary>
        private static Hashtable TriggerProperties(TriggerSource source)
        {
            bool hardware = source == TriggerSource.HWTriggerIn;
            return new Hashtable
            {
                { "DelaySupported", hardware }, { "DelayMin", 0.0 }, { "DelayMax", hardware ? 10.737418235 : 0.0 },
                { "SlopeSupported", hardware }, { "LevelSupported", false }, { "HoldoffSupported", false }
            };
        }

        public override void GetCapabilities(ref HWCapabilitiesContainer container, HWConstructInfo info)
        {
            container.MinFreq = MinFrequency;
            container.MaxFreq = MaxFrequency;
            container.FreqStep = 1.0;
            container.MaxRFInputLevel = MaxRFInputLevel;
            container.AcqPlayback = true;
            container.SignalInputs = new[] { "RFIn" };
            container.HwReportedOptions = info.Options;
            container.AddDifCapabilitiesContainer(new DifCapabilitiesContainer
            {
                Name = "NarrowBandIF", MaxSampleRate = MaxSampleRate, SampleRateEnabled = true, MaxIQPoints = MaxIQPoints,
                MaxCaptureSamples = int.MaxValue, MaxCaptureSamples64 = (long)CaptureMemorySamples, MinCaptureSamples = 1, CapturePlaybackSupported = true
            });
            TriggerCapabilitiesContainer triggers = new TriggerCapabilitiesContainer { Name = "B2IQTriggerCapabilities", SupportedTriggers = sm_Triggers };
            foreach (TriggerSource source in sm_Triggers)
            {
                triggers.Properties[source] = TriggerProperties(source);
            }
            container.AddTriggerCapabilitiesContainer(triggers);
        }

        public override void GetCapability(CompleteEventArgs args)
        {
            args.Query["MinFreq"] = MinFrequency;
            args.Query["MaxFreq"] = MaxFrequency;
            args.Query["MaxSampleRate"] = MaxSampleRate;
            args.Query["MaxIQPoints"] = MaxIQPoints;
            args.Query["MaxCaptureSamples"] = (long)CaptureMemorySamples;
            args.Query["MaxRFInputLevel"] = MaxRFInputLevel;
            args.SetTriggerSourceList((TriggerSource[])sm_Triggers.Clone());
            foreach (TriggerSource source in sm_Triggers)
            {
                args.TriggerProperties[source] = TriggerProperties(source);
            }
        }
    }
}
