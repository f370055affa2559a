/*
 * Holds the receiver settings a power acquisition works from and the values it resolves to.
 * VsaSetup and ReceiverTriggerInSetting are settable bags with a shallow Clone and value
 * comparison, so a kept clone can be compared with a later setup. PwrAcqSetting and
 * RxChannleFilterSetting are fixed at construction. PowAcqResolvedSettings is a plain struct of
 * resolved numbers.
 */
using Agilent.Physics;

namespace HADS.SigAcq
{
    /// <summary>Channel filter shapes the power acquisition resolves to.</summary>
    public enum FilterShapeSelect
    {
        /// <summary>
        /// Unknown has value 0, so a default PowAcqResolvedSettings has ChanFilterShape Unknown.
        /// </summary>
        Unknown,
        GaussTopEdge,
        RootIQuad,
        RootNyquist,
        RootRaisedCosine,
        RootRaisedCosineAlpha35,
        Full26MHzBandwidth,
        Variable200MHzBandwidth
    }

    /// <summary>How the receiver is set up for a vector signal analysis.</summary>
    public class VsaSetup
    {
        public double CenterFreq { get; set; }

        public double OffsetFreq { get; set; }

        public SignalInput SignalInput { get; set; }

        /// <summary>Power the front end is ranged for, in dBm.</summary>
        public double InputPower { get; set; }

        public double PeakToAverage { get; set; }

        public double MixerLevelOffset { get; set; }

        public bool IFBandWidthAutoMdoe { get; set; }

        /// <summary>The noise source path is switched in.</summary>
        public bool NoiseFigurePath { get; set; }

        public OptimizationMode OptimizationMode { get; set; }

        public IFTypes IfFilter { get; set; }

        /// <summary>The setup only changes what differs from the receiver's last one.</summary>
        public bool ApplyOptimize { get; set; }

        /// <summary>
        /// MemberwiseClone copies each property's value, so any reference-typed one is shared with
        /// the copy; the result is object and must be cast back to VsaSetup.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>True when every setting equals the other's.</summary>
        public bool EqualsAll(VsaSetup other)
        {
            // ApplyOptimize is the one property left out, so two setups that differ only in it
            // compare equal. Doubles compare with ==, so a NaN setting never matches, even against
            // itself, and a null other gives false.
            return other != null && CenterFreq == other.CenterFreq && OffsetFreq == other.OffsetFreq && SignalInput == other.SignalInput &&
                   InputPower == other.InputPower && PeakToAverage == other.PeakToAverage && MixerLevelOffset == other.MixerLevelOffset &&
                   IFBandWidthAutoMdoe == other.IFBandWidthAutoMdoe && NoiseFigurePath == other.NoiseFigurePath &&
                   OptimizationMode == other.OptimizationMode && IfFilter == other.IfFilter;
        }
    }

    /// <summary>The receiver's trigger input for a vector signal analysis.</summary>
    public class ReceiverTriggerInSetting
    {
        public bool VsaTrigEnable { get; set; }

        public double VsaTriggerDelay { get; set; }

        public TriggerSource VsaTriggerSelection { get; set; }

        public double VsaTrigHoldOff { get; set; }

        public double VsaTrigLevel { get; set; }

        public TriggerSlope VsaTrigSlope { get; set; }

        public TriggerTermination VsaTrigTermination { get; set; }

        public double VsaTrigTimeout { get; set; }

        public TriggerTimeoutMode VsaTrigTimeoutMode { get; set; }

        public TriggerInputMode VsaTrigType { get; set; }

        public TriggerRoute VsaTrigRouteOutDestination { get; set; }

        public TriggerRoute VsaTrigRouteInSource { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Compares all twelve trigger settings; a null or non-ReceiverTriggerInSetting argument
        /// gives false through the as cast.
        /// </summary>
        public override bool Equals(object obj)
        {
            ReceiverTriggerInSetting other = obj as ReceiverTriggerInSetting;
            return other != null && VsaTrigEnable == other.VsaTrigEnable && VsaTriggerDelay == other.VsaTriggerDelay &&
                   VsaTriggerSelection == other.VsaTriggerSelection && VsaTrigHoldOff == other.VsaTrigHoldOff && VsaTrigLevel == other.VsaTrigLevel &&
                   VsaTrigSlope == other.VsaTrigSlope && VsaTrigTermination == other.VsaTrigTermination && VsaTrigTimeout == other.VsaTrigTimeout &&
                   VsaTrigTimeoutMode == other.VsaTrigTimeoutMode && VsaTrigType == other.VsaTrigType &&
                   VsaTrigRouteOutDestination == other.VsaTrigRouteOutDestination && VsaTrigRouteInSource == other.VsaTrigRouteInSource;
        }

        public override int GetHashCode()
        {
            // Hashes only the selection and delay, both part of Equals, so equal settings hash
            // alike while settings that differ elsewhere collide. Both are settable, so changing
            // either after the object is used as a hash key leaves it under the old hash.
            return VsaTriggerSelection.GetHashCode() ^ VsaTriggerDelay.GetHashCode();
        }
    }

    /// <summary>The receiver's channel filter.</summary>
    public class RxChannleFilterSetting
    {
        public RxChannleFilterSetting(ChannelFilterShapeEnum shape, double bandwidth, double alpha)
        {
            Bandwidth = bandwidth;
        }

        public double Bandwidth { get; private set; }
    }

    /// <summary>A power acquisition: the power in the channel filter, measured over AcquisitionTime.</summary>
    public class PwrAcqSetting
    {
        public PwrAcqSetting(RxChannleFilterSetting channelFilter, double acquisitionBW, double acquisitionTime)
        {
            ChannelFilter = channelFilter;
            AcquisitionTime = acquisitionTime;
        }

        public RxChannleFilterSetting ChannelFilter { get; private set; }

        public double AcquisitionTime { get; private set; }
    }

    /// <summary>Settings a power acquisition resolves to: Samples I/Q pairs decimated by Decimation to AcquisitionPoints.</summary>
    public struct PowAcqResolvedSettings
    {
        /// <summary>
        /// Fields are public and copied by value on assignment, and a default instance has every
        /// number 0. Going by the summary, 8000 samples at Decimation 8 give AcquisitionPoints
        /// 1000.
        /// </summary>
        public double AcquisitionBW;
        public double AcquisitionTime;
        public int AcquisitionPoints;
        public double SampleRate;
        public int Samples;
        public int Decimation;
        public FilterShapeSelect ChanFilterShape;
        public double ChanFilterBW;
        public double ChanFilterAlpha;
    }
}
