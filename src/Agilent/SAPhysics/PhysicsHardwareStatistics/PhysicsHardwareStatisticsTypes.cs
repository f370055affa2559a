/*
 * Carries a hardware statistics action and its answer. PhysicsHardwareStatisticsParameters picks
 * the action through Mode and holds, in Defaults, the values used by SetToDefault. The answer is a
 * CompleteEventArgs holding the temperature extremes and an untyped ArrayList of HardwareStatistic
 * entries.
 */
using System;
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.PhysicsHardwareStatistics
{
    public enum HardwareStatsAction
    {
        /// <summary>
        /// Value 0, so a new parameters object defaults to Read.
        /// </summary>
        Read,
        Store,
        SetToDefault
    }

    /// <summary>The values SetToDefault resets the hardware statistics to.</summary>
    [Serializable]
    public partial class ResetHardwareStats
    {
        public double PowerOnHours { get; set; }

        public double PowerCycles { get; set; }
    }

    /// <summary>One statistic of one module.</summary>
    [Serializable]
    public class HardwareStatistic
    {
        /// <summary>
        /// The setters are private, so a HardwareStatistic cannot change once it is built.
        /// </summary>
        public HardwareStatistic(string module, string name, double value)
        {
            Module = module;
            Name = name;
            Value = value;
        }

        public string Module { get; private set; }

        public string Name { get; private set; }

        public double Value { get; private set; }
    }

    [Serializable]
    public class PhysicsHardwareStatisticsParameters : PhysicsParameters
    {
        public HardwareStatsAction Mode { get; set; }

        public ResetHardwareStats Defaults { get; set; }
    }

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>
        /// Holds the array reference given to SetTemperatureExtremes, and is null until that call.
        /// </summary>
        public double[] TemperatureExtremes { get; private set; }

        /// <summary>The statistics Read returned, HardwareStatistic items.</summary>
        public ArrayList OutputData { get; private set; }

        public void SetTemperatureExtremes(double[] temperatures)
        {
            TemperatureExtremes = temperatures;
        }

        public void SetOutputData(ArrayList data)
        {
            OutputData = data;
        }
    }

    public delegate void CompleteEventHandler(object sender, object args);

    public interface IPhysicsHardwareStatisticsEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
    }
}
