using Agilent.Physics;

namespace HADS.SigAcq
{
    /// <summary>Window of the receiver's FFTs.</summary>
    public enum FFTWindowShape
    {
        /// <summary>
        /// The only member, and so the value of every FFTWindowShape property until it is set.
        /// </summary>
        Uniform
    }

    /// <summary>An FFT acquisition: FFTSize bins over the IF bandwidth, acquired over AcqTime.</summary>
    public class FFTAcqSetting
    {
        public double AcqTime { get; set; }
        public double IFBW { get; set; }
        public int FFTSize { get; set; }
        public FFTWindowShape FFTWindowShape { get; set; }
    }

    /// <summary>An I/Q acquisition in the IF bandwidth over AcqTime.</summary>
    public class IQAcqSetting
    {
        /// <summary>
        /// Null until set.
        /// </summary>
        public RxChannleFilterSetting FilterSetting { get; set; }
        public double AcqTime { get; set; }
        public double IFBW { get; set; }
    }

    /// <summary>Averaging of a spectrum acquisition.</summary>
    public class SpecAcqAverageSettings
    {
        public SpecAcqAverageSettings(VBWAverageType averageType, double averageTime, int averageCount, double fftOverlap)
        {
        }
    }

    /// <summary>A spectrum acquisition: Span around the receiver's frequency at a resolution bandwidth RBW.</summary>
    public class SpecAcqSettings
    {
        public double RBW { get; set; }
        public double Span { get; set; }
        public FFTWindowShape FFTWindowShape { get; set; }
        /// <summary>
        /// Null until set.
        /// </summary>
        public SpecAcqAverageSettings Average { get; set; }
    }
}
