// Stand-in for the RF path of the instrument: the simulated source's output reaches the simulated
// receiver's input through a loopback that loses 18 dB, over a noise floor of -150 dBm/Hz. The source
// sets the output; the receiver computes what it measures from it. The receiver's internal trigger
// output reaches the source's trigger input.
using System;

namespace Agilent.ObtPhysics.Simulation
{
    public static class SimulatedInstrument
    {
        /// <summary>Loss from the source output to the receiver input.</summary>
        public const double LoopbackLossDb = 18.0;

        /// <summary>Noise floor at the receiver input.</summary>
        public const double NoiseFloorDbmPerHz = -150.0;

        private static readonly object sm_Lock = new object();
        private static double sm_SourceFrequency = 1e9;
        private static double sm_SourceLevel = -10.0;
        private static bool sm_SourceRfOn;

        /// <summary>Sets the source's output, as the simulated source does on every setting change.</summary>
        public static void SetSourceOutput(double frequency, double level, bool rfOn)
        {
            lock (sm_Lock)
            {
                sm_SourceFrequency = frequency;
                sm_SourceLevel = level;
                sm_SourceRfOn = rfOn;
            }
        }

        /// <summary>The source's trigger input, which the receiver's internal trigger output reaches.</summary>
        public static Action SourceTriggerIn { get; set; }

        /// <summary>The source's output power at a frequency: its level when on and tuned there (within 1 kHz), else -200 dBm.</summary>
        public static double SourcePowerAt(double frequency)
        {
            lock (sm_Lock)
            {
                return sm_SourceRfOn && Math.Abs(frequency - sm_SourceFrequency) <= 1e3 ? sm_SourceLevel : -200.0;
            }
        }

        /// <summary>Power of the tone at the receiver input in dBm, or null when the source is off.</summary>
        public static double? InputTonePower
        {
            get { lock (sm_Lock) { return sm_SourceRfOn ? sm_SourceLevel - LoopbackLossDb : (double?)null; } }
        }

        /// <summary>Noise power in a bandwidth in dBm.</summary>
        public static double NoisePower(double bandwidth)
        {
            return NoiseFloorDbmPerHz + 10.0 * Math.Log10(Math.Max(bandwidth, 1.0));
        }

        /// <summary>
        /// Power in dBm that a receiver tuned to centerFrequency measures in a bandwidth: the tone when it
        /// falls inside, plus the noise in that bandwidth.
        /// </summary>
        public static double MeasuredPower(double centerFrequency, double bandwidth)
        {
            double noise = Math.Pow(10.0, NoisePower(bandwidth) / 10.0);
            double? tone;
            double frequency;
            lock (sm_Lock)
            {
                tone = InputTonePower;
                frequency = sm_SourceFrequency;
            }
            if (tone.HasValue && Math.Abs(frequency - centerFrequency) <= bandwidth / 2.0)
            {
                noise += Math.Pow(10.0, tone.Value / 10.0);
            }
            return 10.0 * Math.Log10(noise);
        }

        /// <summary>
        /// I/Q samples at the receiver input, tuned to centerFrequency and sampled at sampleRate: the tone at
        /// its offset when it falls inside the sampled band, plus complex Gaussian noise of the noise floor in
        /// that band. Scaled so that 10*log10(|IQ|^2*10) is the power in dBm. Interleaved I, Q.
        /// </summary>
        public static double[] GenerateIQ(double centerFrequency, double sampleRate, int count, int seed)
        {
            double[] iq = new double[2 * count];
            Random random = new Random(seed);
            double noiseSigma = Math.Sqrt(Math.Pow(10.0, NoisePower(sampleRate) / 10.0) / 10.0 / 2.0);
            double? tone;
            double offset;
            lock (sm_Lock)
            {
                tone = InputTonePower;
                offset = sm_SourceFrequency - centerFrequency;
            }
            bool toneInBand = tone.HasValue && Math.Abs(offset) < sampleRate / 2.0;
            double amplitude = toneInBand ? Math.Sqrt(Math.Pow(10.0, tone.Value / 10.0) / 10.0) : 0.0;
            for (int n = 0; n < count; n++)
            {
                double phase = 2.0 * Math.PI * offset * n / sampleRate;
                iq[2 * n] = amplitude * Math.Cos(phase) + noiseSigma * Gaussian(random);
                iq[2 * n + 1] = amplitude * Math.Sin(phase) + noiseSigma * Gaussian(random);
            }
            return iq;
        }

        private static double Gaussian(Random random)
        {
            double u1 = 1.0 - random.NextDouble();
            double u2 = random.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        }
    }
}
