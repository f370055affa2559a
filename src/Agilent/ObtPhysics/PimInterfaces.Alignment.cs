using System;
using System.Collections.Generic;

namespace Agilent.ObtPhysics
{
    public partial interface IPimReceiver
    {
        /// <summary>Noise figure mode: the noise source path is switched in.</summary>
        bool NoiseFigure { get; set; }
    }

    public partial interface IPimDiagAccess
    {
        /// <summary>Names of the module's alignments by id; userOnly leaves out the factory-only ones.</summary>
        IDictionary<int, string> GetAlignments(bool userOnly);

        /// <summary>The module's alignments by id; userOnly leaves out the factory-only ones.</summary>
        IDictionary<int, AlignmentInstanceInformation> GetAlignmentInfos(bool userOnly);

        /// <summary>Name of the file the alignment history of the module is written to.</summary>
        string GetAlignmentFileHistoryName();

        /// <summary>Time and temperature of the alignment's last successful run.</summary>
        void GetTimeandTemperatureOfAlignment(int calId, out double temperature, out DateTime time);

        /// <summary>Runs the alignment; false when it failed.</summary>
        bool RunSingleAlignment(int calId, int setup);
    }
}
