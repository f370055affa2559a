// Stand-in for the simulated receiver module driver (PimVirtualRx), its power acquisition part: the VSA
// setup, the power read in the channel filter at the test frequency, measured from the simulated
// instrument's input (SimulatedInstrument), its noise floor and the peak power it takes. The power
// acquisition takes its acquisition time from the arm on; triggers are not simulated.
using System;
using Agilent.ObtPhysics.Simulation;
using Agilent.Physics;
using HADS.SigAcq;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualRx
    {
        private PwrAcqSetting m_PwrAcqSetting;
        private double m_TestFrequency;

        double IPimReceiver.MaxSampleRate
        {
            get { return MaxSampleRate; }
        }

        /// <summary>The simulated receiver has one IF path for every filter shape.</summary>
        public double MaxIFBw(RBWType filterShape)
        {
            return MaxSampleRate / 1.25;
        }

        /// <summary>The simulated receiver's digital IF has no marks to clear.</summary>
        public void ClearFeldsparMark1()
        {
        }

        /// <summary>Tunes to the setup's frequency and keeps the setup; the simulated front end is not ranged, and triggers are not simulated.</summary>
        public void SetupVsa(VsaSetup setup, ReceiverTriggerInSetting triggerIn)
        {
            m_TestFrequency = setup.CenterFreq + setup.OffsetFreq;
            m_VsaSetup = setup;
            m_VsaTriggerIn = triggerIn;
        }

        /// <summary>Keeps the frequency and the acquisition settings for RecallAcquisitionStates.</summary>
        public void SaveAcquisitionStates()
        {
            m_SavedAcquisitionStates = Tuple.Create(m_TestFrequency, m_PwrAcqSetting, m_FftSetting, m_SpecSetting, m_AcquisitionTime);
        }

        public void ConfigurePowerAcquisition(PwrAcqSetting setting)
        {
            m_PwrAcqSetting = setting;
            m_AcquisitionTime = setting.AcquisitionTime;
        }

        public void SetTestFreq(double frequency, double offset, bool useOffset)
        {
            m_TestFrequency = useOffset ? frequency + offset : frequency;
        }

        /// <summary>Arms the power acquisition at once, clearing an abort of an earlier acquisition.</summary>
        public bool WaitArm(bool wait, TriggerTimeoutMode timeoutMode, double timeout)
        {
            m_IQAbortRequested = false;
            m_AcquisitionClock.Restart();
            return true;
        }

        /// <summary>The power acquisition is triggered as it is armed.</summary>
        public bool WaitTrigger(bool wait, TriggerTimeoutMode timeoutMode, double timeout, AbortHandler abortHandler)
        {
            return !abortHandler.abortRequested();
        }

        /// <summary>The power (or FFT, I/Q, spectrum) acquisition is done its acquisition time after the arm.</summary>
        public bool WaitDone(bool wait, TriggerTimeoutMode timeoutMode, double timeout, AbortHandler abortHandler)
        {
            double acquisitionTime = m_AcquisitionTime;
            return WaitUntil(Math.Min(acquisitionTime, timeout), abortHandler) && acquisitionTime <= timeout;
        }

        /// <summary>The input's power in the channel filter around the test frequency.</summary>
        public double ReadPower(ref bool overload)
        {
            double power = SimulatedInstrument.MeasuredPower(m_TestFrequency, m_PwrAcqSetting.ChannelFilter.Bandwidth);
            overload = power > FullScalePower;
            return power;
        }

        /// <summary>The simulated front end adds no noise: the noise floor at the input, whatever the ranging.</summary>
        public double GetDanlValue(double frequency, double nominalPower, SignalInput signalInput)
        {
            return SimulatedInstrument.NoiseFloorDbmPerHz;
        }

        /// <summary>From the noise in the widest IF bandwidth up to the full scale.</summary>
        public void GetPeakPowerLimits(SignalInput signalInput, bool useMpa, out double powerLow, out double powerHigh)
        {
            powerLow = SimulatedInstrument.NoisePower(MaxIFBw(RBWType.Normal));
            powerHigh = FullScalePower;
        }
    }
}
