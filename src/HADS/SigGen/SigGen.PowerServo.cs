using System;
using Agilent.Physics;
using Agilent.SAPhysics.CRFSPlay;

namespace HADS.SigGen
{
    /// <summary>When a played ARB waveform starts.</summary>
    public enum ArbPlayStartEvent
    {
        Immediate
    }

    /// <summary>How the baseband power of the test waveform is set: from the power servo's head room, or by the user.</summary>
    public enum BasebandPowerMode
    {
        /// <summary>
        /// Auto is 0, so a new PATestVsgSetup starts in Auto.
        /// </summary>
        Auto,
        UserDefined
    }

    /// <summary>What a trigger does while the waveform plays.</summary>
    public enum NextTriggerAction
    {
        Ignore
    }

    /// <summary>What a trigger output sends.</summary>
    public enum TriggerOutMode
    {
        Pulse
    }

    public enum PeerToPeerModulationType
    {
        IQ
    }

    /// <summary>Format of peer-to-peer data: interleaved 16-bit I and Q.</summary>
    public enum PeerToPeerDataFormat
    {
        Int16
    }

    /// <summary>How the source is set up for a PA test.</summary>
    [Serializable]
    public class PATestVsgSetup
    {
        /// <summary>
        /// Binary serialization of this type stores each auto-property's backing field under a name
        /// made from the property. Renaming or retyping a property therefore breaks setups
        /// serialized before.
        /// </summary>
        public double CenterFreq { get; set; }
        public CRFSourceRFIO OutputPort { get; set; }
        public double OutputPower { get; set; }
        public bool OutputEnable { get; set; }

        /// <summary>The ARB waveform to play, "" for none.</summary>
        public string TestWaveform { get; set; }
        public bool IsSequence { get; set; }
        public bool UseShortWaveform { get; set; }
        public double ShortTime { get; set; }
        public bool ModulationEnable { get; set; }
        public bool ArbStateEnable { get; set; }
        public BasebandPowerMode BasebandPowerMode { get; set; }
        public double UserDefinePower { get; set; }
        public bool RFBlank { get; set; }
        public double BasebandDelay { get; set; }
        public double BaseGainBalance { get; set; }
        public bool StartPlaybackOn10MHzClock { get; set; }
        public OptimizationMode OptimizationMode { get; set; }
        public bool IM3OptimizationSwitch { get; set; }
    }

    /// <summary>One of the source's trigger outputs.</summary>
    [Serializable]
    public class SigGenTriggerOutSetup
    {
        public bool Enable { get; set; }
        public TriggerOutType TriggerOutRoute { get; set; }
        public bool TriggerOutSync { get; set; }
        public int TriggerOutMarkerRouting { get; set; }
        public TriggerOutPolarity TrigOutPolarity { get; set; }
        public double TrigOutPulseWidth { get; set; }
        public TriggerOutMode TrigOutMode { get; set; }
    }

    /// <summary>The source's trigger input and how triggers start the ARB playback.</summary>
    [Serializable]
    public class SourceTriggerInSetting
    {
        /// <summary>
        /// Also serializable, so renaming or retyping these properties breaks settings serialized
        /// before.
        /// </summary>
        public bool VsgTrigEnable { get; set; }
        public TriggerSource VsgTriggerSelection { get; set; }
        public double VsgTriggerDelay { get; set; }
        public double VsgTrigHoldOff { get; set; }
        public double VsgTrigLevel { get; set; }
        public TriggerSlope VsgTrigSlope { get; set; }
        public TriggerTermination VsgTrigTermination { get; set; }
        public double VsgTrigTimeout { get; set; }
        public TriggerTimeoutMode VsgTrigTimeoutMode { get; set; }
        public TriggerInputMode VsgTrigType { get; set; }
        public double VsgTrigDuration { get; set; }
        public CRFSPlaybackMode PlaybackMode { get; set; }
        public NextTriggerAction NextTriggerAction { get; set; }
        public bool ArbRestart { get; set; }
        public ArbPlayStartEvent ArbPlayStartEvent { get; set; }
        public TriggerRoute VsgTriggerRouteOutDestination { get; set; }
    }

    /// <summary>A peer-to-peer stream into the source's vector modulator: NumBytes of the ARB waveform ReferenceName.</summary>
    public class PhysicsPeerToPeerVectorModulatorArgs
    {
        public string ReferenceName { get; set; }
        public PeerToPeerModulationType ModulationType { get; set; }
        public PeerToPeerDataFormat DataFormat { get; set; }
        /// <summary>
        /// With Int16 data each I/Q pair takes 4 bytes, so 1,000 pairs need 4,000 bytes.
        /// </summary>
        public long NumBytes { get; set; }
    }

    /// <summary>A peer-to-peer stream out of the receiver's digitizer: NumSamples of a capture from StartSample.</summary>
    public class PhysicsPeerToPeerDigitizerArgs
    {
        public Guid CaptureID { get; set; }
        public long NumSamples { get; set; }
        public long StartSample { get; set; }
        public PeerToPeerDataFormat DataFormat { get; set; }

        /// <summary>Volts of a full scale sample.</summary>
        public double ScaleFactor { get; set; }
        public bool Overload { get; set; }
        public long NumBytes { get; set; }
    }
}

namespace Agilent.Physics
{
    /// <summary>Impedance of a trigger input.</summary>
    public enum TriggerTermination
    {
        HighImpedance
    }

    /// <summary>What of a trigger input's signal triggers.</summary>
    public enum TriggerInputMode
    {
        Edge
    }

    /// <summary>The backplane line a trigger is routed to or from.</summary>
    public enum TriggerRoute
    {
        None
    }

    /// <summary>What the receiver and source setups are optimized for.</summary>
    public enum OptimizationMode
    {
        /// <summary>
        /// None is the only member, and so the value of every OptimizationMode property until set,
        /// in both VsaSetup and PATestVsgSetup.
        /// </summary>
        None
    }
}
