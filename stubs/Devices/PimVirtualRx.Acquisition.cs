// Stand-in for the simulated receiver module driver (PimVirtualRx), its acquisition part: I/Q, ADC and
// list sequence acquisitions and the capture memory they are stored in. Every sample is measured from the
// simulated instrument's input (SimulatedInstrument). Acquisitions take their real time (points times
// sample period, steps plus their recovery) and end early when their abort handler is raised. Trigger
// inputs are not simulated: every acquisition starts when it is armed. A list sequence step with its
// internal trigger output on triggers the source as the step starts. A list sequence reports itself prepared
// once it is set up, and each step complete, then its data available, as the step's capture is stored.
using System;
using System.Diagnostics;
using System.Threading;
using Agilent.ObtPhysics.Simulation;
using Agilent.Physics;
using Agilent.SAPhysics.FixedTunedAcquisition;
using Agilent.SAPhysics.ListSequence;
using HADS;
using HADS.SigAcq;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualRx
    {
        /// <summary>Sample rate of the ADC, whose real samples carry the input at a digital IF of a quarter of it.</summary>
        public const double AdcSampleRate = 400e6;

        /// <summary>ADC counts of a full scale sample.</summary>
        public const int AdcFullScaleCounts = 32767;

        /// <summary>Input power that fills the receiver's full scale, in dBm.</summary>
        public const double FullScalePower = 20.0;

        private const ulong CaptureMemorySamples = 1UL << 28;

        private readonly Random m_Random = new Random();
        private readonly Stopwatch m_AcquisitionClock = new Stopwatch();
        private FixedTunedAcquisitionParameters m_IQParameters;
        private SacqResolvedSettings m_IQSettings;
        private int m_LastAcquisitionID;
        private volatile bool m_IQAbortRequested;
        private SacqListSeqConfig m_ListSeqConfig;
        private SacqListSeqResult m_ListSeqResult;
        private SimulatedCaptureSettings m_CaptureSettings;

        public FireTriggerDelegate FireTriggerMethod { get; set; }

        public FireWaitForTriggerDelegate FireWaitForTriggerMethod { get; set; }

        public FireWaitingToArmTriggerDelegate FireWaitingToArmTriggerMethod { get; set; }

        public InsertErrorDelegate InsertError { get; set; }

        public double ScaleFactor
        {
            get { return Math.Sqrt(Math.Pow(10.0, FullScalePower / 10.0) / 10.0); }
        }

        #region I/Q and ADC acquisition

        public void PreviewIQ(FixedTunedAcquisitionParameters parameters, ref SacqResolvedSettings settings)
        {
            double sampleRate = AdcSampleRate;
            if (!parameters.ADCDirect)
            {
                double maxIfbw = MaxIFBw(RBWType.Normal);
                double ifbw = parameters.IFBW > 0 ? Math.Min(parameters.IFBW, maxIfbw) : maxIfbw;
                sampleRate = 1.25 * ifbw;
                if (!parameters.ArbitrarySampleRate)
                {
                    sampleRate = MaxSampleRate;
                    while (sampleRate / 2.0 >= 1.25 * ifbw)
                    {
                        sampleRate /= 2.0;
                    }
                }
                else if (parameters.IFBW <= 0 && parameters.SampleTime > 0)
                {
                    sampleRate = Math.Min(1.0 / parameters.SampleTime, MaxSampleRate);
                }
            }
            settings.SamplePeriod = 1.0 / sampleRate;
            settings.IfBandwidth = parameters.ADCDirect ? sampleRate / 2.0 : sampleRate / 1.25;
            settings.IfType = parameters.IFType;
            settings.NumberOfPoints = parameters.AcquisitionPoints > 0
                ? parameters.AcquisitionPoints : (int)Math.Round(parameters.AcquisitionTime * sampleRate) + 1;
        }

        public SacqReturnCODE SetupIQPairs(FixedTunedAcquisitionParameters parameters, SacqResolvedSettings settings, AbortHandler abortHandler)
        {
            m_IQParameters = parameters;
            m_IQSettings = settings;
            return SacqReturnCODE.ERR_SUCCESS;
        }

        public void SetupIQAcquisition(ref int acquisitionID, AbortHandler abortHandler)
        {
            m_IQAbortRequested = false;
            acquisitionID = Interlocked.Increment(ref m_LastAcquisitionID);
        }

        public SacqReturnCODE ArmIQAcquisition(int acquisitionID, AbortHandler abortHandler)
        {
            m_AcquisitionClock.Restart();
            return SacqReturnCODE.ERR_SUCCESS;
        }

        public SacqReturnCODE VerifyTrigger(int acquisitionID, AbortHandler abortHandler)
        {
            bool captured = WaitUntil(m_IQSettings.NumberOfPoints * m_IQSettings.SamplePeriod, abortHandler);
            return captured ? SacqReturnCODE.ERR_SUCCESS : SacqReturnCODE.ERR_ACQSTEPABORTED;
        }

        public void AbortIQPairRequest()
        {
            m_IQAbortRequested = true;
        }

        public SacqReturnCODE RetrieveIQResults(int acquisitionID, SacqIQResult result, bool setupOnly, AbortHandler abortHandler)
        {
            result.ActualSamplePeriod = m_IQSettings.SamplePeriod;
            result.ActualIFBW = m_IQSettings.IfBandwidth;
            result.ActualIFType = m_IQSettings.IfType;
            if (!setupOnly)
            {
                double[] iq = MeasureIQ(m_IQParameters.CenterFrequency, 1.0 / m_IQSettings.SamplePeriod, m_IQSettings.NumberOfPoints);
                result.ADCOverRange = IsOverRange(iq);
                result.Signal.SetData(iq);
                result.AcquiredPoints = m_IQSettings.NumberOfPoints;
            }
            return SacqReturnCODE.ERR_SUCCESS;
        }

        /// <summary>The ADC's real samples in counts: the input's I/Q at the ADC rate, shifted up to the digital IF.</summary>
        public SacqReturnCODE RetrieveADCResults(int acquisitionID, SacqADCResult result, bool setupOnly, AbortHandler abortHandler)
        {
            result.ActualSamplePeriod = m_IQSettings.SamplePeriod;
            result.ActualIFBW = m_IQSettings.IfBandwidth;
            result.ActualIFType = m_IQSettings.IfType;
            if (!setupOnly)
            {
                double[] iq = MeasureIQ(m_IQParameters.CenterFrequency, AdcSampleRate, m_IQSettings.NumberOfPoints);
                double[] samples = new double[m_IQSettings.NumberOfPoints];
                double[] counts = new double[samples.Length];
                for (int n = 0; n < counts.Length; n++)
                {
                    double phase = Math.PI / 2.0 * n;
                    samples[n] = iq[2 * n] * Math.Cos(phase) - iq[2 * n + 1] * Math.Sin(phase);
                    counts[n] = Math.Round(Math.Max(-1.0, Math.Min(1.0, samples[n] / ScaleFactor)) * AdcFullScaleCounts);
                }
                result.ADCOverRange |= IsOverRange(samples);
                result.Signal.SetData(counts);
                result.AcquiredPoints = counts.Length;
            }
            return SacqReturnCODE.ERR_SUCCESS;
        }

        #endregion

        #region List sequence

        public void SetupListSequenceHardware(ListSequenceParameters parameters, SacqListSeqConfig config, SacqListSeqResult result, AbortHandler abortHandler)
        {
            m_ListSeqConfig = config;
            m_ListSeqResult = result;
        }

        /// <summary>Takes the sequence set up last; it fails when a step has no capture memory for its points.</summary>
        public SacqReturnCODE InitiateSignalAcquisition(ref int acquisitionID, SacqBaseConfig config, SacqBaseResult result, AbortHandler abortHandler)
        {
            if (config != m_ListSeqConfig || result != m_ListSeqResult)
            {
                return SacqReturnCODE.ERR_SACQ_FAIL;
            }
            for (int i = 0; i < m_ListSeqConfig.NumAcquisitions; i++)
            {
                SacqListSeqAcqConfig step = m_ListSeqConfig.Acquisitions[i];
                SimulatedCaptureSegment segment = step.CaptureSegment as SimulatedCaptureSegment;
                if (segment == null || segment.Points < step.AdjustedPoints)
                {
                    return SacqReturnCODE.ERR_SACQ_FAIL;
                }
            }
            return SacqReturnCODE.ERR_SACQ_OK;
        }

        public SacqReturnCODE SetupSignalAcquisition(int acquisitionID, AbortHandler abortHandler)
        {
            if (m_ListSeqConfig.SequencePreparedMethod != null)
            {
                m_ListSeqConfig.SequencePreparedMethod(this, EventArgs.Empty);
            }
            return SacqReturnCODE.ERR_SACQ_OK;
        }

        public SacqReturnCODE StartSignalAcquisition(int acquisitionID, AbortHandler abortHandler)
        {
            m_IQAbortRequested = false;
            m_AcquisitionClock.Restart();
            return SacqReturnCODE.ERR_SACQ_OK;
        }

        /// <summary>
        /// Captures each step's I/Q into its capture memory and measures its power accumulations (dBm, in the
        /// result's signal, all steps in order) as the step ends.
        /// </summary>
        public SacqReturnCODE RetrieveSignalAcquisitionResults(int acquisitionID, AbortHandler abortHandler)
        {
            SacqListSeqConfig config = m_ListSeqConfig;
            SacqListSeqResult result = m_ListSeqResult;
            int totalPowerAccumulations = 0;
            for (int i = 0; i < config.NumAcquisitions; i++)
            {
                totalPowerAccumulations += config.Acquisitions[i].NumPowerAccumulations;
            }
            double[] powerAccumulations = new double[totalPowerAccumulations];
            int powerAccumulation = 0;
            double stepStart = 0.0;
            result.ADCOverRange = false;
            for (int i = 0; i < config.NumAcquisitions; i++)
            {
                SacqListSeqAcqConfig step = config.Acquisitions[i];
                SacqListSeqAcqResult stepResult = result.Acquisitions[i];
                if (step.InternalTriggerOutput && SimulatedInstrument.SourceTriggerIn != null)
                {
                    SimulatedInstrument.SourceTriggerIn();
                }
                if (!WaitUntil(stepStart + step.AcquisitionTime, abortHandler))
                {
                    return SacqReturnCODE.ERR_SACQ_ABORTED;
                }
                SimulatedCaptureSegment segment = (SimulatedCaptureSegment)step.CaptureSegment;
                double[] captured = MeasureIQ(step.CenterFrequency, step.SampleRate, step.AdjustedPoints);
                segment.Store(captured, ScaleFactor, IsOverRange(captured));
                stepResult.ADCOverRange = segment.OverRange;
                stepResult.ActualGainCompensation = ScaleFactor;
                stepResult.CaptureSettings = new SimulatedCaptureSettings(segment, step.SampleRate);
                for (int j = 0; j < step.NumPowerAccumulations; j++)
                {
                    SacqListSeqPowerAccConfig accumulation = step.PowerAccumulations[j];
                    double[] iq = MeasureIQ(step.CenterFrequency, accumulation.SampleRate, Math.Max(1, accumulation.PwrAccSamples));
                    stepResult.PwrAccResults[j].ADCOverRange = IsOverRange(iq);
                    powerAccumulations[powerAccumulation++] = PowerDbm(iq);
                }
                result.Signal.SetData(powerAccumulations);
                result.ADCOverRange |= stepResult.ADCOverRange;
                if (config.AcquisitionCompleteMethod != null)
                {
                    config.AcquisitionCompleteMethod(i);
                }
                if (config.DataAvailableMethod != null)
                {
                    config.DataAvailableMethod(i, i, result);
                }
                stepStart += step.AcquisitionTime + step.AcquisitionRecovery;
            }
            return SacqReturnCODE.ERR_SACQ_OK;
        }

        /// <summary>The simulated receiver has no trigger latency.</summary>
        public void GetTriggerAdjustments(int channel, object captureSegment, object captureSettings, out double arbIfTrigOffsetSecs, out double opSiteTrigOffsetSecs)
        {
            arbIfTrigOffsetSecs = 0.0;
            opSiteTrigOffsetSecs = 0.0;
        }

        public int MaxMeasDataDelay
        {
            get { return 16384; }
        }

        #endregion

        #region Capture memory

        public ulong MaxCaptureSamples()
        {
            return CaptureMemorySamples;
        }

        /// <summary>I/Q pairs of capture memory that segments hold.</summary>
        public ulong UsedCaptureSamples
        {
            get
            {
                ulong used = 0;
                lock (m_CaptureSegments)
                {
                    foreach (SimulatedCaptureSegment segment in m_CaptureSegments)
                    {
                        used += (ulong)segment.Points;
                    }
                }
                return used;
            }
        }

        public object AllocateCaptureMemorySegment(int points)
        {
            lock (m_CaptureSegments)
            {
                if (UsedCaptureSamples + (ulong)points > CaptureMemorySamples)
                {
                    return null;
                }
                SimulatedCaptureSegment segment = new SimulatedCaptureSegment(points);
                m_CaptureSegments.Add(segment);
                return segment;
            }
        }

        /// <summary>Stores the I/Q acquisition set up last as a deep capture, which its CaptureSettings reach.</summary>
        public bool WaitForCaptureComplete(AbortHandler abortHandler)
        {
            if (abortHandler.abortRequested() || m_IQAbortRequested)
            {
                return false;
            }
            double sampleRate = 1.0 / m_IQSettings.SamplePeriod;
            SimulatedCaptureSegment segment = new SimulatedCaptureSegment(m_IQSettings.NumberOfPoints);
            double[] iq = MeasureIQ(m_IQParameters.CenterFrequency, sampleRate, segment.Points);
            segment.Store(iq, ScaleFactor, IsOverRange(iq));
            m_CaptureSettings = new SimulatedCaptureSettings(segment, sampleRate);
            return true;
        }

        public object CaptureSettings
        {
            get { return m_CaptureSettings; }
        }

        /// <summary>Deep captures stay in capture memory; the simulated receiver does not stream them to disk.</summary>
        public bool DeepCapEnable
        {
            get { return false; }
        }

        /// <summary>Reads from the capture segment, or for a capture without one from the segment its settings name.</summary>
        public void ReadCaptureData(CapturePlaybackSettings settings, CapturePlaybackResults results, object captureSegment)
        {
            SimulatedCaptureSegment segment = captureSegment as SimulatedCaptureSegment;
            SimulatedCaptureSettings captureSettings = settings.CaptureSettings as SimulatedCaptureSettings;
            if (segment == null && captureSettings != null)
            {
                segment = captureSettings.Segment;
            }
            double[] doubles = settings.Buffer as double[];
            float[] floats = settings.Buffer as float[];
            long room = (doubles != null ? doubles.Length : floats.Length) / 2;
            long count = segment == null ? 0 : Math.Max(0, Math.Min(Math.Min(settings.Length, room), segment.Points - settings.Offset));
            for (long k = 0; k < 2 * count; k++)
            {
                double value = segment.Data[2 * settings.Offset + k] * settings.GainCompensation;
                if (doubles != null)
                {
                    doubles[k] = value;
                }
                else
                {
                    floats[k] = (float)value;
                }
            }
            results.SamplesRead = count;
            results.OverRange = segment != null && segment.OverRange;
        }

        #endregion

        /// <summary>Waits until the acquisition clock reaches seconds; false when aborted first.</summary>
        private bool WaitUntil(double seconds, AbortHandler abortHandler)
        {
            while (true)
            {
                if (abortHandler.abortRequested() || m_IQAbortRequested)
                {
                    return false;
                }
                double remaining = seconds - m_AcquisitionClock.Elapsed.TotalSeconds;
                if (remaining <= 0.0)
                {
                    return true;
                }
                Thread.Sleep((int)Math.Ceiling(Math.Min(remaining, 0.01) * 1000.0));
            }
        }

        private double[] MeasureIQ(double centerFrequency, double sampleRate, int points)
        {
            return SimulatedInstrument.GenerateIQ(centerFrequency, sampleRate, points, m_Random.Next());
        }

        private bool IsOverRange(double[] iq)
        {
            foreach (double value in iq)
            {
                if (Math.Abs(value) > ScaleFactor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Mean power of I/Q samples, in dBm.</summary>
        private static double PowerDbm(double[] iq)
        {
            double sum = 0.0;
            foreach (double value in iq)
            {
                sum += value * value;
            }
            return 10.0 * Math.Log10(sum / (iq.Length / 2) * 10.0);
        }
    }

    /// <summary>A block of the receiver's capture memory: I/Q pairs normalized to the receiver's full scale.</summary>
    public class SimulatedCaptureSegment
    {
        public SimulatedCaptureSegment(int points)
        {
            Points = points;
            Data = new float[2 * points];
        }

        public int Points { get; private set; }

        public float[] Data { get; private set; }

        /// <summary>Some of the stored samples exceeded full scale.</summary>
        public bool OverRange { get; private set; }

        public void Store(double[] iq, double fullScale, bool overRange)
        {
            for (int k = 0; k < iq.Length; k++)
            {
                Data[k] = (float)(iq[k] / fullScale);
            }
            OverRange = overRange;
        }
    }

    /// <summary>What a capture was made with: its capture memory and sample rate.</summary>
    public class SimulatedCaptureSettings
    {
        public SimulatedCaptureSettings(SimulatedCaptureSegment segment, double sampleRate)
        {
            Segment = segment;
            SampleRate = sampleRate;
        }

        public SimulatedCaptureSegment Segment { get; private set; }

        public double SampleRate { get; private set; }
    }
}
