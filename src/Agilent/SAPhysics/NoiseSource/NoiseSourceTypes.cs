using System;
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.NoiseSource
{
    /// <summary>The noise source in use.</summary>
    public enum NoiseSourceType
    {
        /// <summary>No noise source: the smart noise source is switched off.</summary>
        Off,
        /// <summary>The USB smart noise source (SNS).</summary>
        SNS
    }

    /// <summary>What the request reads from the noise source's EEPROM.</summary>
    public enum EepromFormatType
    {
        /// <summary>
        /// None is the zero value, so parameters that never set this field read nothing from the
        /// EEPROM.
        /// </summary>
        None,
        /// <summary>The ENR table, as the text of an ENR file.</summary>
        EnrFile
    }

    [Serializable]
    public class NoiseSourceParameters : PhysicsParameters
    {
        /// <summary>
        /// Off is the zero value, so parameters that never set this field switch the source off.
        /// </summary>
        public NoiseSourceType NoiseSourceType { get; set; }

        /// <summary>Read the noise source's temperature.</summary>
        public bool TemperatureReadOn { get; set; }

        public EepromFormatType EepromFormatType { get; set; }

        /// <summary>Noise source (the noise diode) on, set after the rest.</summary>
        public bool PowerOn { get; set; }
    }

    /// <summary>
    /// This type shares its name with ListSequence.CompleteEventArgs, so a file that imports both
    /// namespaces must qualify the name.
    /// </summary>
    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>A smart noise source is connected.</summary>
        public bool ValidHardware { get; private set; }

        /// <summary>The noise source's temperature in kelvin; 0 when not read.</summary>
        public double Temperature { get; private set; }

        /// <summary>What was read from the EEPROM, by format ("EnrFile": the ENR table); empty when nothing was read.</summary>
        public Hashtable EepromData { get; private set; }

        /// <summary>
        /// The properties have private setters, so these methods are the only way to write the
        /// values.
        /// </summary>
        public void SetValidHardware(bool validHardware)
        {
            ValidHardware = validHardware;
        }

        public void SetTemperature(double temperature)
        {
            Temperature = temperature;
        }

        public void SetEepromData(Hashtable eepromData)
        {
            EepromData = eepromData;
        }
    }

    /// <summary>
    /// This delegate shares its name with ListSequence.CompleteEventHandler, which is a different
    /// type with the same signature.
    /// </summary>
    public delegate void CompleteEventHandler(object sender, object args);

    public interface INoiseSourceEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
    }
}
