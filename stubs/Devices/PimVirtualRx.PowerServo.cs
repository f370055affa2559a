// Stand-in for the simulated receiver module driver (PimVirtualRx), what PowerServo uses of it: the licensed
// options (none is installed), the VSA setup's IF filter and trigger mode, FFT, I/Q and spectrum acquisitions
// at the test frequency measured from the simulated instrument's input (SimulatedInstrument), the saved
// acquisition states, and the peer-to-peer stream of a capture.
using System;
using Agilent.ObtPhysics.Simulation;
using Agilent.Physics;
using Agilent.SAPhysics.PowerServo;
using HADS.SigAcq;
using HADS.SigGen;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualRx
    {
        private VsaSetup m_VsaSetup;
        private ReceiverTriggerInSetting m_VsaTriggerIn;
        private double m_AcquisitionTime;
        private FFTAcqSetting m_FftSetting;
        private double[] m_FftData = new double[0];
        private double m_IqSampleRate;
        private SpecAcqSettings m_SpecSetting;
        private Tuple<double, PwrAcqSetting, FFTAcqSetting, SpecAcqSettings, double> m_SavedAcquisitionStates;

        /// <summary>Licensed options stay off: no option is installed on the simulated receiver.</summary>
        public bool HwOptionIsAvailable(string option)
        {
            return false;
        }

        public double SymbolRate { get; set; }

        public IFTypes IFFilterType
        {
            get { return m_VsaSetup == null ? IFTypes.ZIF : m_VsaSetup.IfFilter; }
        }

        public bool IsInTriggerMode(int channel)
        {
            return m_VsaTriggerIn != null && m_VsaTriggerIn.VsaTrigEnable && m_VsaTriggerIn.VsaTriggerSelection != TriggerSource.None;
        }

        public void RecallAcquisitionStates()
        {
            if (m_SavedAcquisitionStates != null)
            {
                m_TestFrequency = m_SavedAcquisitionStates.Item1;
                m_PwrAcqSetting = m_SavedAcquisitionStates.Item2;
                m_FftSetting = m_SavedAcquisitionStates.Item3;
                m_SpecSetting = m_SavedAcquisitionStates.Item4;
                m_AcquisitionTime = m_SavedAcquisitionStates.Item5;
            }
        }

        /// <summary>I/Q sample rate of an IF bandwidth.</summary>
        private static double SampleRateOf(double ifbw)
        {
            return Math.Min(1.25 * ifbw, MaxSampleRate);
        }

        public void ConfigureFFTAcquisition(FFTAcqSetting setting)
        {
            m_FftSetting = setting;
            m_AcquisitionTime = setting.AcqTime;
        }

        /// <summary>Each bin holds the input's power in the bin's width around its frequency; overload when their sum exceeds full scale.</summary>
        public void ReadMagnitudeData(ref bool overload, int samples)
        {
            double binWidth = SampleRateOf(m_FftSetting.IFBW) / samples;
            m_FftData = new double[samples];
            double total = 0.0;
            for (int k = 0; k < samples; k++)
            {
                m_FftData[k] = SimulatedInstrument.MeasuredPower(m_TestFrequency + (k - samples / 2) * binWidth, binWidth);
                total += Math.Pow(10.0, m_FftData[k] / 10.0);
            }
            overload = 10.0 * Math.Log10(total) > FullScalePower;
        }

        public void GetRawFftData(ref double[] data)
        {
            Array.Copy(m_FftData, data, Math.Min(m_FftData.Length, data.Length));
        }

        /// <summary>Sums the bins of the last FFT inside the filter's bandwidth (at least the nearest bin); peak takes the strongest of them.</summary>
        public double CalcPowerFromFftData(double offsetFrequency, double ifbw, RxChannleFilterSetting filterSetting, int fftLength, bool peak)
        {
            int bins = m_FftData.Length;
            double binWidth = SampleRateOf(m_FftSetting.IFBW) / bins;
            double center = offsetFrequency / binWidth + bins / 2;
            double halfWidth = Math.Max(filterSetting.Bandwidth / 2.0 / binWidth, 0.5);
            double sum = 0.0;
            double strongest = double.NegativeInfinity;
            for (int k = Math.Max(0, (int)Math.Ceiling(center - halfWidth)); k <= Math.Min(bins - 1, (int)Math.Floor(center + halfWidth)); k++)
            {
                sum += Math.Pow(10.0, m_FftData[k] / 10.0);
                strongest = Math.Max(strongest, m_FftData[k]);
            }
            return peak ? strongest : 10.0 * Math.Log10(sum);
        }

        public void ConfigIqAcquisition(IQAcqSetting setting, ref int acquisitionCount)
        {
            m_IqSampleRate = SampleRateOf(setting.IFBW);
            m_AcquisitionTime = setting.AcqTime;
            acquisitionCount = 2 * Math.Max(1, (int)Math.Round(setting.AcqTime * m_IqSampleRate));
        }

        public void GetIqData(int numSamples, IQUnitsEnum iqUnits, ref double[] iqData, ref bool overload)
        {
            double[] iq = MeasureIQ(m_TestFrequency, m_IqSampleRate, numSamples / 2);
            Array.Copy(iq, iqData, iq.Length);
            overload = IsOverRange(iq);
        }

        /// <summary>Bins one resolution bandwidth apart across the span; the acquisition takes one over the resolution bandwidth.</summary>
        public void ConfigSpectrumAcquisition(SpecAcqSettings setting, ref int resultBins)
        {
            m_SpecSetting = setting;
            m_AcquisitionTime = 1.0 / setting.RBW;
            resultBins = (int)Math.Round(setting.Span / setting.RBW) + 1;
        }

        public void ReadPowerSpectrum(ref double[] spectrumData, ref bool overload, ref double fStart, ref double fDelta)
        {
            fStart = m_TestFrequency - m_SpecSetting.Span / 2.0;
            fDelta = m_SpecSetting.Span / Math.Max(1, Math.Round(m_SpecSetting.Span / m_SpecSetting.RBW));
            overload = false;
            for (int i = 0; i < spectrumData.Length; i++)
            {
                spectrumData[i] = SimulatedInstrument.MeasuredPower(fStart + i * fDelta, m_SpecSetting.RBW);
                overload |= spectrumData[i] > FullScalePower;
            }
        }

        public string[] getVsaAvailablePeerToPeerPorts()
        {
            return PeerToPeerPorts;
        }

        /// <summary>Streams 16-bit I/Q of the capture (NumSamples from StartSample, as far as the capture goes).</summary>
        public void PrepareMaster(PhysicsPeerToPeerDigitizerArgs args, int portIndex)
        {
            CheckPeerToPeerPort(portIndex);
            SimulatedCaptureSegment segment = HADS.CaptureManager.Instance.FindCaptureSegment(args.CaptureID) as SimulatedCaptureSegment;
            if (segment == null)
            {
                throw new ArgumentException("no capture " + args.CaptureID + " in capture memory");
            }
            args.NumSamples = Math.Max(0, Math.Min(args.NumSamples, segment.Points - args.StartSample));
            args.NumBytes = args.NumSamples * 4;
            args.DataFormat = PeerToPeerDataFormat.Int16;
            args.ScaleFactor = ScaleFactor;
            args.Overload = segment.OverRange;
        }
    }
}
