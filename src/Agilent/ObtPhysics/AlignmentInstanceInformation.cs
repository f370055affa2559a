using System;

namespace Agilent.ObtPhysics
{
    /// <summary>An alignment a module offers.</summary>
    public partial class AlignmentInstanceInformation
    {
        /// <summary>The module's id of the alignment.</summary>
        public int AlignmentID { get; set; }

        /// <summary>
        /// Name of the alignment; AlignmentID, not this name, is how the module itself identifies
        /// it, and a null AlignmentGroup takes the module's prefix instead.
        /// </summary>
        public string AlignmentName { get; set; }

        /// <summary>Group of the alignment; null takes the module's prefix.</summary>
        public string AlignmentGroup { get; set; }

        /// <summary>The module that runs the alignment.</summary>
        public PimObject Pim { get; set; }

        /// <summary>Runs with "align all now".</summary>
        public bool IsAlignNowAll { get; set; }

        /// <summary>Runs at power up.</summary>
        public bool IsPowerUpAlign { get; set; }

        /// <summary>Runs in the factory only, never as an auto alignment.</summary>
        public bool IsFactoryOnly { get; set; }

        /// <summary>Setup number the module runs the alignment with.</summary>
        public int Setup { get; set; }

        /// <summary>Temperature change, in degC, after which the alignment is due again.</summary>
        public double ValidTemperatureChange { get; set; }

        /// <summary>Time after which the alignment is due again.</summary>
        public TimeSpan ValidTimeChange { get; set; }

        /// <summary>Index of the thermometer, in the host's time and temperature stamp, the alignment follows.</summary>
        public int RefTemperatureIndex { get; set; }
    }
}
