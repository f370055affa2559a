namespace Agilent.SAPhysics.PowerRanging
{
    /// <summary>The settings the self tests give a front end setup.</summary>
    public partial class ModularFrontEndSetup
    {
        private double m_Frequency;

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
    }
}
