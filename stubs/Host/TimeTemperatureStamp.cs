// Stand-in for the PhysicsServer host's time and temperature stamp (ITimeTemperatureStamp,
// TimeTemperatureStamp): when, and at which thermometer readings, something happened. The host hands it
// to alignments to decide whether they are due.
using System;

namespace Agilent.Physics
{
    public interface ITimeTemperatureStamp
    {
        DateTime Time { get; }

        string[] Thermometers { get; }

        double[] Temperature { get; }
    }

    [Serializable]
    public class TimeTemperatureStamp : ITimeTemperatureStamp
    {
        public DateTime Time { get; set; }

        public string[] Thermometers { get; set; }

        public double[] Temperature { get; set; }
    }
}
