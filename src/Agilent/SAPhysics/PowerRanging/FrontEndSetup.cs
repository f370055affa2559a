/*
 * Holds the front end settings an acquisition runs with, behind one interface and two classes:
 * ModularFrontEndSetup for a ranged front end and ManualFrontEndSetup for one set by hand. Code
 * that only needs ranging mode, nominal power and input power reads them through IFrontEndSetup,
 * whichever class it has. Each class keeps its values in private fields written by its Set
 * methods, so a setup is filled in step by step and then read through getters.
 */
using System;

namespace Agilent.SAPhysics.PowerRanging
{
    /// <summary>How the receiver's front end is ranged: automatically for a nominal power, or set by hand.</summary>
    public enum PowerRangingMode
    {
        /// <summary>
        /// AutoMode has value 0, and Optimize, Optimized, ExpandedDynamicRange and BestDynamicRange
        /// are aliases of it, so all five compare equal. Because the names share one value,
        /// ToString of an auto mode may print any of them, so compare values, not strings.
        /// </summary>
        AutoMode,
        Optimize = AutoMode,
        Optimized = AutoMode,
        ExpandedDynamicRange = AutoMode,
        BestDynamicRange = AutoMode,
        /// <summary>
        /// ManualMode follows the last alias of 0, so both it and Manual have value 1.
        /// </summary>
        ManualMode,
        Manual = ManualMode
    }

    /// <summary>The front end setup an acquisition runs with.</summary>
    public interface IFrontEndSetup
    {
        PowerRangingMode RangingMode { get; }

        /// <summary>Power the front end is ranged for, in dBm.</summary>
        double NominalPower { get; }

        /// <summary>Power at the input, in dBm.</summary>
        double InputPower { get; }
    }

    [Serializable]
    public partial class ModularFrontEndSetup : IFrontEndSetup
    {
        /// <summary>
        /// Each field keeps its default (AutoMode, 0 dBm, null array) until its Set method runs.
        /// </summary>
        private PowerRangingMode m_RangingMode;
        private double m_NominalPower;
        private double m_InputPower;
        private double m_MixerLevelOffset;
        private double m_PeakToAveragePowerRatio;
        /// <summary>
        /// The getter returns this same array rather than a copy, so writing its elements changes
        /// the setup.
        /// </summary>
        private string[] m_ExtAmpCorIDs;

        public PowerRangingMode RangingMode
        {
            get { return m_RangingMode; }
        }

        public double NominalPower
        {
            get { return m_NominalPower; }
        }

        public double InputPower
        {
            get { return m_InputPower; }
        }

        public double MixerLevelOffset
        {
            get { return m_MixerLevelOffset; }
        }

        public double PeakToAveragePowerRatio
        {
            get { return m_PeakToAveragePowerRatio; }
        }

        /// <summary>The external amplitude corrections applied.</summary>
        public string[] ExtAmpCorIDs
        {
            get { return m_ExtAmpCorIDs; }
        }

        /// <summary>
        /// Stores any PowerRangingMode value, including an integer cast to the enum that names no
        /// member.
        /// </summary>
        public void SetRangingMode(PowerRangingMode rangingMode)
        {
            m_RangingMode = rangingMode;
        }

        public void SetNominalPower(double nominalPower)
        {
            m_NominalPower = nominalPower;
        }
    }

    [Serializable]
    public partial class ManualFrontEndSetup : IFrontEndSetup
    {
        private PowerRangingMode m_RangingMode;
        private double m_NominalPower;
        private double m_InputPower;
        private double m_MixerLevelOffset;
        private double m_FrontEndGain;

        public PowerRangingMode RangingMode
        {
            get { return m_RangingMode; }
        }

        public double NominalPower
        {
            get { return m_NominalPower; }
        }

        public double InputPower
        {
            get { return m_InputPower; }
        }

        public double MixerLevelOffset
        {
            get { return m_MixerLevelOffset; }
        }

        /// <summary>Gain of the front end, in dB.</summary>
        public double FrontEndGain
        {
            get { return m_FrontEndGain; }
        }
    }
}
