using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.PowerRanging
{
    /// <summary>Loss outside the instrument in front of an acquisition's input.</summary>
    [Serializable]
    public class ExternalLossData
    {
        /// <summary>Attenuation, in dB.</summary>
        public double ExternalAtten { get; set; }

        /// <summary>External amplitude correction tables whose offsets add to the attenuation.</summary>
        public string[] ExtAmpCorIDs { get; set; }
    }

    /// <summary>NumAcquisitions acquisitions to range; each array holds one element per acquisition.</summary>
    [Serializable]
    public class PowerRangingParameters : PhysicsParameters
    {
        /// <summary>
        /// Sizes every result array. Each parameter array below except SignalInput and
        /// ExternalLossData must hold at least this many elements.
        /// </summary>
        public int NumAcquisitions { get; set; }

        /// <summary>
        /// Optimize or any automatic alias, or Manual. Any other value fails that acquisition.
        /// </summary>
        public PowerRangingMode[] RangingMode { get; set; }

        public double[] CenterFrequency { get; set; }

        /// <summary>Peak power expected at the input, in dBm.</summary>
        public double[] PeakPower { get; set; }

        public double[] MixerLevelOffset { get; set; }

        /// <summary>
        /// Read only for automatic acquisitions.
        /// </summary>
        public double[] PeakToAveragePowerRatio { get; set; }

        /// <summary>Gain of the front end of a Manual acquisition, in dB.</summary>
        public double[] FrontEndGain { get; set; }

        /// <summary>Inputs of the acquisitions; RF when null.</summary>
        public SignalInput[] SignalInput { get; set; }

        /// <summary>External losses of the first acquisitions; the others have none.</summary>
        public ExternalLossData[] ExternalLossData { get; set; }
    }

    /// <summary>The front end setups of the acquisitions, their noise floors and the peak powers the receiver takes.</summary>
    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>
        /// The setters store the arrays passed in, not copies.
        /// </summary>
        private IFrontEndSetup[] m_Result;
        private bool[] m_Success;
        private double[] m_NoiseFloor;
        private double m_MaxPeakPower;
        private double m_MinPeakPower;
        private double m_PeakPowerStep;

        public IFrontEndSetup[] Result
        {
            get { return m_Result; }
        }

        /// <summary>False for an acquisition whose peak power the front end could not be set for.</summary>
        public bool[] Success
        {
            get { return m_Success; }
        }

        /// <summary>Displayed average noise level of each acquisition, in dBm/Hz.</summary>
        public double[] NoiseFloor
        {
            get { return m_NoiseFloor; }
        }

        /// <summary>
        /// The algorithm sets this to 45 dBm and MinPeakPower to -50 dBm when the last acquisition
        /// used the MPA or after a crash. Otherwise both come from the receiver's limits, and
        /// PeakPowerStep is always 1.
        /// </summary>
        public double MaxPeakPower
        {
            get { return m_MaxPeakPower; }
        }

        public double MinPeakPower
        {
            get { return m_MinPeakPower; }
        }

        public double PeakPowerStep
        {
            get { return m_PeakPowerStep; }
        }

        public void SetResult(IFrontEndSetup[] result)
        {
            m_Result = result;
        }

        public void SetSuccess(bool[] success)
        {
            m_Success = success;
        }

        public void SetNoiseFloor(double[] noiseFloor)
        {
            m_NoiseFloor = noiseFloor;
        }

        public void SetMaxPeakPower(double maxPeakPower)
        {
            m_MaxPeakPower = maxPeakPower;
        }

        public void SetMinPeakPower(double minPeakPower)
        {
            m_MinPeakPower = minPeakPower;
        }

        public void SetPeakPowerStep(double peakPowerStep)
        {
            m_PeakPowerStep = peakPowerStep;
        }
    }

    /// <summary>
    /// A handler registered through IPowerRangingEventsAlgorithm. args is the CompleteEventArgs of
    /// the last run.
    /// </summary>
    public delegate void CompleteEventHandler(object sender, object args);

    public interface IPowerRangingEventsAlgorithm
    {
        /// <summary>
        /// The GUID ties the handler to a request. RemoveCompleteEventHandler ignores it.
        /// </summary>
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
    }

    /// <summary>The settings of the front end that PowerRanging makes besides its power.</summary>
    public partial class ModularFrontEndSetup
    {
        /// <summary>
        /// The input power, mixer level and ratio fields these setters write are declared with the
        /// properties in FrontEndSetup.cs.
        /// </summary>
        private double m_Frequency;
        private double m_MaxFrequency;
        private double m_MinFrequency;
        private double m_ExternalAtten;
        private double m_NominalMixerLevelOffset;

        public double Frequency
        {
            get { return m_Frequency; }
        }

        public double MaxFrequency
        {
            get { return m_MaxFrequency; }
        }

        public double MinFrequency
        {
            get { return m_MinFrequency; }
        }

        /// <summary>Attenuation in front of the input (ExternalLossData.ExternalAtten), in dB.</summary>
        public double ExternalAtten
        {
            get { return m_ExternalAtten; }
        }

        public double NominalMixerLevelOffset
        {
            get { return m_NominalMixerLevelOffset; }
        }

        public void SetFrequency(double frequency)
        {
            m_Frequency = frequency;
        }

        public void SetInputPower(double inputPower)
        {
            m_InputPower = inputPower;
        }

        public void SetMixerLevelOffset(double mixerLevelOffset)
        {
            m_MixerLevelOffset = mixerLevelOffset;
        }

        public void SetPeakToAveragePowerRatio(double peakToAveragePowerRatio)
        {
            m_PeakToAveragePowerRatio = peakToAveragePowerRatio;
        }

        /// <summary>
        /// The algorithm sets the range from 0 to 1.0E+11 for every setup.
        /// </summary>
        public void SetMaxFrequency(double maxFrequency)
        {
            m_MaxFrequency = maxFrequency;
        }

        public void SetMinFrequency(double minFrequency)
        {
            m_MinFrequency = minFrequency;
        }

        /// <summary>
        /// Holds only the attenuation. The amplitude correction offsets added to it during ranging
        /// are not stored here.
        /// </summary>
        public void SetExternalAtten(double externalAtten)
        {
            m_ExternalAtten = externalAtten;
        }

        public void SetExtAmpCorIDs(string[] extAmpCorIDs)
        {
            m_ExtAmpCorIDs = extAmpCorIDs;
        }

        public void SetNominalMixerLevelOffset(double nominalMixerLevelOffset)
        {
            m_NominalMixerLevelOffset = nominalMixerLevelOffset;
        }
    }

    /// <summary>The settings of a front end set by hand.</summary>
    public partial class ManualFrontEndSetup
    {
        /// <summary>
        /// Has no peak-to-average ratio or external loss. Its setters cover only what a Manual
        /// acquisition uses.
        /// </summary>
        private double m_Frequency;
        private double m_MaxFrequency;
        private double m_MinFrequency;
        private double m_NominalMixerLevelOffset;

        public double Frequency
        {
            get { return m_Frequency; }
        }

        public double MaxFrequency
        {
            get { return m_MaxFrequency; }
        }

        public double MinFrequency
        {
            get { return m_MinFrequency; }
        }

        public double NominalMixerLevelOffset
        {
            get { return m_NominalMixerLevelOffset; }
        }

        public void SetFrequency(double frequency)
        {
            m_Frequency = frequency;
        }

        public void SetInputPower(double inputPower)
        {
            m_InputPower = inputPower;
        }

        public void SetMixerLevelOffset(double mixerLevelOffset)
        {
            m_MixerLevelOffset = mixerLevelOffset;
        }

        public void SetRangingMode(PowerRangingMode rangingMode)
        {
            m_RangingMode = rangingMode;
        }

        public void SetMaxFrequency(double maxFrequency)
        {
            m_MaxFrequency = maxFrequency;
        }

        public void SetMinFrequency(double minFrequency)
        {
            m_MinFrequency = minFrequency;
        }

        public void SetNominalMixerLevelOffset(double nominalMixerLevelOffset)
        {
            m_NominalMixerLevelOffset = nominalMixerLevelOffset;
        }

        public void SetNominalPower(double nominalPower)
        {
            m_NominalPower = nominalPower;
        }

        public void SetFrontEndGain(double frontEndGain)
        {
            m_FrontEndGain = frontEndGain;
        }
    }
}
