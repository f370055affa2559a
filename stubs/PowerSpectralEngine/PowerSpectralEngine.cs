// Stand-in for the maker's library Keysight.M9000.PowerSpectralEngine: the engine that measures stepped
// spectra (SteppedSpectrum) and power versus time (ZeroSpan) with the hardware behind its data adapter.
// Start hands the trigger (and gate) to the hardware and measures each point through the data adapter; the
// measurement then takes its sweep (acquisition) time, and WaitForData reports Ok once that has passed.
// Abort ends it early. Every detector sees the power the hardware measures.
using System;
using System.Diagnostics;
using System.Threading;
using Agilent.Physics;

namespace Keysight.M9000.PowerSpectralEngine
{
    public enum WaitForDataResult
    {
        Ok,
        Timeout,
        Aborted
    }

    public enum PowerUnit
    {
        Dbm
    }

    [Flags]
    public enum Detectors
    {
        Voltage = 1,
        Minimum = 2,
        Maximum = 4,
        Rms = 8,
        Scalar = 16
    }

    public enum TriggerSource
    {
        Immediate,
        Rear,
        VideoThreshold,
        PowerLine,
        RfBurst,
        Periodic,
        Rpg
    }

    /// <summary>PXI trigger line of an Rpg trigger.</summary>
    public enum PxiTrigger
    {
        Trigger0,
        Trigger1,
        Trigger2,
        Trigger3,
        Trigger4,
        Trigger5,
        Trigger6,
        Trigger7
    }

    public enum TriggerSlope
    {
        Positive,
        Negative
    }

    /// <summary>Whether a holdoff is a time or a time after the last trigger.</summary>
    public enum HoldoffStyle
    {
        Time,
        Trigger
    }

    [Flags]
    public enum TriggerSourceInfo
    {
        IsAvailable = 1,
        HasLevel = 2,
        HasTimeHoldoff = 4,
        HasTriggerHoldoff = 8
    }

    public enum NoiseCorrection
    {
        Off
    }

    public enum BandwidthMetric
    {
        Nominal
    }

    public enum WindowShape
    {
        FourTermGaussianEquiripple,
        RootRaisedCosine
    }

    public enum AverageDataType
    {
        Voltage,
        Log,
        RootMeanScalar
    }

    /// <summary>The hardware the engine measures with.</summary>
    public interface IDataAdapter
    {
        /// <summary>Sets the hardware's trigger and, when not null, its gate up for the next measurement.</summary>
        void SetupTrigger(ITrigger trigger, ISteppedSpectrumGate gate);

        /// <summary>Power in dBm measured in the bandwidth around the frequency; overRange when the input exceeds full scale.</summary>
        double MeasurePower(double frequency, double bandwidth, out bool overRange);
    }

    public interface ITrigger
    {
        TriggerSource Source { get; set; }

        PxiTrigger PxiSource { get; set; }

        double Delay { get; set; }

        double Holdoff { get; set; }

        HoldoffStyle HoldoffStyle { get; set; }

        double Level { get; set; }

        TriggerSlope Slope { get; set; }

        /// <summary>Whether the source is available and which settings it takes.</summary>
        TriggerSourceInfo GetInfo(TriggerSource source);
    }

    public interface ISteppedSpectrumGate
    {
        bool Enabled { get; set; }

        /// <summary>Time the gate stays open, in seconds.</summary>
        double Length { get; set; }

        TriggerSource Source { get; set; }

        PxiTrigger PxiSource { get; set; }

        double Delay { get; set; }

        double Holdoff { get; set; }

        HoldoffStyle HoldoffStyle { get; set; }

        double Level { get; set; }

        GateSlope Slope { get; set; }
    }

    public interface ISteppedSpectrum3
    {
        IDataAdapter DataAdapter { get; set; }

        double StartFrequency { get; set; }

        double StopFrequency { get; set; }

        int NumberOfPoints { get; set; }

        double ResolutionBandwidth { get; set; }

        BandwidthMetric ResolutionBandwidthMetric { get; set; }

        double VideoBandwidth { get; set; }

        WindowShape WindowShape { get; set; }

        AverageDataType AverageDataType { get; set; }

        Detectors EnabledDetectors { get; set; }

        FreqConversionMode FrequencyConversion { get; set; }

        NoiseCorrection NoiseCorrection { get; set; }

        bool IFDither { get; set; }

        bool IsEquivalentSweepTimeAuto { get; set; }

        double EquivalentSweepTime { get; set; }

        /// <summary>The sweep time the validated settings take.</summary>
        double ActualEquivalentSweepTime { get; }

        ITrigger Trigger { get; }

        ISteppedSpectrumGate Gate { get; }

        /// <summary>Trigger and gate back to their defaults: immediate, no gate.</summary>
        void Preset();

        /// <summary>Brings the settings within the engine's limits; throws instead when throwOnError.</summary>
        void Validate(bool throwOnError);

        /// <summary>Validates the settings and sets the hardware's trigger and gate up.</summary>
        void Apply();

        void Start();

        /// <summary>Waits up to the timeout for the measurement to end.</summary>
        WaitForDataResult WaitForData(int timeoutMilliseconds);

        void Abort();

        void GetSpectrum(float[] spectrum, Detectors detector, PowerUnit unit, out bool overRange, out double startFrequency, out double stopFrequency);

        void GetResolutionBandwidthLimits(out double minimum, out double maximum);
    }

    /// <summary>What stepped spectra and zero spans share: the hardware, the trigger, and the measurement's time.</summary>
    public abstract class PowerSpectralMeasurement
    {
        /// <summary>Narrowest resolution bandwidth the engine makes.</summary>
        public const double MinimumResolutionBandwidth = 1.0;

        /// <summary>Widest resolution bandwidth the engine makes.</summary>
        public const double MaximumResolutionBandwidth = 160e6;

        private readonly Stopwatch m_Clock = new Stopwatch();
        private double m_Duration;
        private volatile bool m_Aborted;

        protected PowerSpectralMeasurement()
        {
            Preset();
        }

        public IDataAdapter DataAdapter { get; set; }

        public int NumberOfPoints { get; set; }

        public double VideoBandwidth { get; set; }

        public ITrigger Trigger { get; private set; }

        /// <summary>The measured points in dBm, and whether the input exceeded full scale.</summary>
        protected float[] Data { get; private set; }

        protected bool OverRange { get; private set; }

        public virtual void Preset()
        {
            Trigger = new SpectrumTrigger();
        }

        /// <summary>Measures the points at their frequencies in the bandwidth, and starts the measurement's time.</summary>
        protected void Measure(Func<int, double> frequencyOfPoint, double bandwidth, double duration)
        {
            bool overRange = false;
            float[] data = new float[NumberOfPoints];
            for (int k = 0; k < data.Length; k++)
            {
                bool pointOverRange;
                data[k] = (float)DataAdapter.MeasurePower(frequencyOfPoint(k), bandwidth, out pointOverRange);
                overRange |= pointOverRange;
            }
            Data = data;
            OverRange = overRange;
            m_Duration = duration;
            m_Aborted = false;
            m_Clock.Restart();
        }

        public WaitForDataResult WaitForData(int timeoutMilliseconds)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                if (m_Aborted || !m_Clock.IsRunning)
                {
                    return WaitForDataResult.Aborted;
                }
                double remaining = m_Duration - m_Clock.Elapsed.TotalSeconds;
                if (remaining <= 0.0)
                {
                    return WaitForDataResult.Ok;
                }
                if (waited.ElapsedMilliseconds >= timeoutMilliseconds)
                {
                    return WaitForDataResult.Timeout;
                }
                Thread.Sleep((int)Math.Ceiling(Math.Min(remaining, 0.01) * 1000.0));
            }
        }

        public void Abort()
        {
            m_Aborted = true;
        }

        public void GetResolutionBandwidthLimits(out double minimum, out double maximum)
        {
            minimum = MinimumResolutionBandwidth;
            maximum = MaximumResolutionBandwidth;
        }

        protected static double LimitResolutionBandwidth(double bandwidth, bool throwOnError)
        {
            double limited = Math.Min(Math.Max(bandwidth, MinimumResolutionBandwidth), MaximumResolutionBandwidth);
            if (throwOnError && limited != bandwidth)
            {
                throw new ArgumentOutOfRangeException("bandwidth", bandwidth, "Resolution bandwidth outside the engine's limits");
            }
            return limited;
        }

        /// <summary>Copies the measured points of an enabled detector.</summary>
        protected void CopyData(float[] destination, Detectors detector, Detectors enabled, out bool overRange)
        {
            if (Data == null || (detector & enabled) == 0)
            {
                throw new InvalidOperationException("No data measured for detector " + detector);
            }
            Array.Copy(Data, destination, Math.Min(Data.Length, destination.Length));
            overRange = OverRange;
        }

        private class SpectrumTrigger : ITrigger
        {
            public TriggerSource Source { get; set; }

            public PxiTrigger PxiSource { get; set; }

            public double Delay { get; set; }

            public double Holdoff { get; set; }

            public HoldoffStyle HoldoffStyle { get; set; }

            public double Level { get; set; }

            public TriggerSlope Slope { get; set; }

            /// <summary>Every source is available; the edge sources take a level, all but Immediate a holdoff.</summary>
            public TriggerSourceInfo GetInfo(TriggerSource source)
            {
                TriggerSourceInfo info = TriggerSourceInfo.IsAvailable;
                if (source != TriggerSource.Immediate)
                {
                    info |= TriggerSourceInfo.HasTimeHoldoff | TriggerSourceInfo.HasTriggerHoldoff;
                }
                if (source == TriggerSource.Rear || source == TriggerSource.VideoThreshold || source == TriggerSource.RfBurst)
                {
                    info |= TriggerSourceInfo.HasLevel;
                }
                return info;
            }
        }
    }

    /// <summary>A spectrum of NumberOfPoints points from StartFrequency to StopFrequency, each measured in the resolution bandwidth.</summary>
    public class SteppedSpectrum : PowerSpectralMeasurement, ISteppedSpectrum3
    {
        public double StartFrequency { get; set; }

        public double StopFrequency { get; set; }

        public double ResolutionBandwidth { get; set; }

        public BandwidthMetric ResolutionBandwidthMetric { get; set; }

        public WindowShape WindowShape { get; set; }

        public AverageDataType AverageDataType { get; set; }

        public Detectors EnabledDetectors { get; set; }

        public FreqConversionMode FrequencyConversion { get; set; }

        public NoiseCorrection NoiseCorrection { get; set; }

        public bool IFDither { get; set; }

        public bool IsEquivalentSweepTimeAuto { get; set; }

        public double EquivalentSweepTime { get; set; }

        public double ActualEquivalentSweepTime { get; private set; }

        public ISteppedSpectrumGate Gate { get; private set; }

        public override void Preset()
        {
            base.Preset();
            Gate = new SpectrumGate();
        }

        public void Validate(bool throwOnError)
        {
            ResolutionBandwidth = LimitResolutionBandwidth(ResolutionBandwidth, throwOnError);
            ActualEquivalentSweepTime = EquivalentSweepTime;
        }

        public void Apply()
        {
            Validate(false);
            DataAdapter.SetupTrigger(Trigger, Gate);
        }

        public void Start()
        {
            Apply();
            double step = NumberOfPoints > 1 ? (StopFrequency - StartFrequency) / (NumberOfPoints - 1) : 0.0;
            double first = NumberOfPoints > 1 ? StartFrequency : (StartFrequency + StopFrequency) / 2.0;
            Measure(k => first + k * step, ResolutionBandwidth, ActualEquivalentSweepTime);
        }

        public void GetSpectrum(float[] spectrum, Detectors detector, PowerUnit unit, out bool overRange, out double startFrequency, out double stopFrequency)
        {
            CopyData(spectrum, detector, EnabledDetectors, out overRange);
            startFrequency = StartFrequency;
            stopFrequency = StopFrequency;
        }

        private class SpectrumGate : ISteppedSpectrumGate
        {
            public bool Enabled { get; set; }

            public double Length { get; set; }

            public TriggerSource Source { get; set; }

            public PxiTrigger PxiSource { get; set; }

            public double Delay { get; set; }

            public double Holdoff { get; set; }

            public HoldoffStyle HoldoffStyle { get; set; }

            public double Level { get; set; }

            public GateSlope Slope { get; set; }
        }
    }

    /// <summary>Power versus time: NumberOfPoints points over AcquisitionLength at CenterFrequency, in the filter bandwidth.</summary>
    public class ZeroSpan : PowerSpectralMeasurement
    {
        public double CenterFrequency { get; set; }

        public double FilterBandwidth { get; set; }

        /// <summary>Time the measurement takes, in seconds.</summary>
        public double AcquisitionLength { get; set; }

        public void Validate(bool throwOnError)
        {
            FilterBandwidth = LimitResolutionBandwidth(FilterBandwidth, throwOnError);
        }

        public void Start()
        {
            Validate(false);
            DataAdapter.SetupTrigger(Trigger, null);
            Measure(k => CenterFrequency, FilterBandwidth, AcquisitionLength);
        }

        /// <summary>The points measured with the detector; start and stop frequency are the center frequency.</summary>
        public void GetPowerVersusTime(float[] data, Detectors detector, PowerUnit unit, out bool overRange, out double startFrequency, out double stopFrequency)
        {
            CopyData(data, detector, detector, out overRange);
            startFrequency = CenterFrequency;
            stopFrequency = CenterFrequency;
        }
    }
}
