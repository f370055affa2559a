/*
 * Adds the channel filter, input routing, reference, trigger and frame-trigger settings to the
 * IQPairsParameters partial class, all as plain auto-properties. This part names no base class and
 * no attribute, but the class still derives from PhysicsParameters and is Serializable through its
 * other part. No value here is validated or tied to another: numbers start at 0, bools start
 * false, and enums start at their zero member.
 */
using Agilent.Physics;
using static Agilent.Physics.DataSource;

namespace Agilent.SAPhysics.IQPairs
{
    /// <summary>The IQPairs parameters a power acquisition sets for its I/Q acquisition.</summary>
    public partial class IQPairsParameters
    {
        /// <summary>Time between samples when IFBW is 0 and the sample rate is arbitrary.</summary>
        public double SampleTime { get; set; }

        public ChannelFilterShapeEnum ChannelFilterShape { get; set; }

        /// <summary>Bandwidth of the channel filter, relative to the sample rate.</summary>
        public double ChannelFilterBandwidth { get; set; }

        /// <summary>
        /// Alpha, tap count and delay accept any value, including 0 or a negative count.
        /// </summary>
        public double ChannelFilterAlpha { get; set; }

        public int ChannelFilterTapCount { get; set; }

        public double ChannelFilterDelay { get; set; }

        public RBWType FilterShape { get; set; }

        public SignalInput SignalInput { get; set; }

        /// <summary>
        /// Starts null, unlike CaptureName in the other part, which starts as an empty string.
        /// </summary>
        public string DataSourceLocation { get; set; }

        public SimulationType DataSourceSimulationType { get; set; }

        public double ArbIFOutFreq { get; set; }

        public AuxIFOutType AuxIFOutType { get; set; }

        public bool DCCoupled { get; set; }

        public ExternalReferenceLockBWType ExternalReferenceLockBWType { get; set; }

        public ExternalSignalInput ExternalRxInSwitch { get; set; }

        /// <summary>
        /// Typed object, so any value is accepted here and a reader must cast it.
        /// </summary>
        public object MixerSetup { get; set; }

        public double TriggerDelay { get; set; }

        public double TriggerHoldoff { get; set; }

        public double TriggerLevel { get; set; }

        public TriggerSlope TriggerSlope { get; set; }

        public double TriggerGlitchMaskHigh { get; set; }

        public double TriggerGlitchMaskLow { get; set; }

        /// <summary>Time after which the acquisition triggers itself.</summary>
        public double TriggerTimeout { get; set; }

        /// <summary>
        /// Trigger1Output itself is declared in the other part; only its polarity is here.
        /// </summary>
        public TriggerOutPolarity Trigger1OutputPolarity { get; set; }

        public TriggerOutType Trigger2Output { get; set; }

        public TriggerOutPolarity Trigger2OutputPolarity { get; set; }

        /// <summary>
        /// The frame-trigger values sit next to FrameTriggerSync and ForceFrameTrigSync, which are
        /// declared in the other part.
        /// </summary>
        public bool FrameTrigOffsetOnce { get; set; }

        public double FrameTriggerPeriod { get; set; }

        public double FrameTrigSyncGlitchMaskHigh { get; set; }

        public double FrameTrigSyncGlitchMaskLow { get; set; }
    }
}
