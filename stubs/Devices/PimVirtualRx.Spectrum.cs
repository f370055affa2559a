// Stand-in for the simulated receiver module driver (PimVirtualRx), its part in the power spectral engine's
// measurements: the data adapter through which the engine measures the simulated instrument's input, and
// keeps the trigger and gate the engine set up last; the sweep setup and the Trigger 1 output, which the
// simulated front end does not need.
using Agilent.ObtPhysics.Simulation;
using Agilent.Physics;
using Agilent.SAPhysics.SteppedBuckets;
using HADS.SigAcq;
using Keysight.M9000.PowerSpectralEngine;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualRx
    {
        private readonly SimulatedDataAdapter m_DataAdapter = new SimulatedDataAdapter();

        public IDataAdapter DataAdapter
        {
            get { return m_DataAdapter; }
        }

        /// <summary>The simulated front end needs no setup: the engine's measurements are computed from the input.</summary>
        public void SetupSweep(SteppedBucketsParameters parameters, AbortHandler abortHandler)
        {
        }

        public void SetupReceiverTrigOutput(SacqTriggerConfig trigConfig)
        {
        }
    }

    /// <summary>The simulated receiver as the power spectral engine measures with it.</summary>
    public class SimulatedDataAdapter : IDataAdapter
    {
        /// <summary>The trigger the engine set up last.</summary>
        public ITrigger Trigger { get; private set; }

        /// <summary>The gate the engine set up last, null for a measurement without one.</summary>
        public ISteppedSpectrumGate Gate { get; private set; }

        public void SetupTrigger(ITrigger trigger, ISteppedSpectrumGate gate)
        {
            Trigger = trigger;
            Gate = gate;
        }

        public double MeasurePower(double frequency, double bandwidth, out bool overRange)
        {
            double? tone = SimulatedInstrument.InputTonePower;
            overRange = tone.HasValue && tone.Value > PimVirtualRx.FullScalePower;
            return SimulatedInstrument.MeasuredPower(frequency, bandwidth);
        }
    }
}
