using System.Collections;
using System.Collections.Generic;
using Agilent.SAPhysics.PhysicsHardwareStatistics;

namespace Agilent.ObtPhysics
{
    /// <summary>Diagnostic access: thermometers, statistics, FPGAs, cal files, test points and latches.</summary>
    public partial interface IPimDiagAccess
    {
        /// <summary>
        /// Names accepted by GetTemperatorSensorShadowValue.
        /// </summary>
        string[] GetListOfThermometers();

        /// <summary>The last temperature the thermometer read, in degrees C.</summary>
        double GetTemperatorSensorShadowValue(string thermometerName);

        /// <summary>The module's hardware statistics (HardwareStatistic items).</summary>
        ArrayList GetHardwareStatistics();

        /// <summary>Stores the running statistics in the module's non-volatile memory.</summary>
        void StoreHardwareStatistics();

        void DefaultHardwareStatistics(ResetHardwareStats arg);

        /// <summary>True when the assembly at this index of the assembly headers has a reprogrammable FPGA.</summary>
        bool IsFpgaReprogramable(int boardIndex);

        /// <summary>
        /// Uses the same assembly index as IsFpgaReprogramable.
        /// </summary>
        string GetFPGAVersionCode(int boardIndex);

        /// <summary>
        /// Extension of the file that FpgaReprogram takes as srcFile.
        /// </summary>
        string GetFpgaFileExtension();

        /// <summary>Programs the FPGA of the assembly with this hardware id from the file; false when the module has none.</summary>
        bool FpgaReprogram(string hardwareId, string srcFile);

        /// <summary>
        /// Index runs from 0 up to GetCalFileSize of the file; false when the value is not set. The
        /// change reaches flash only through WriteCalFile.
        /// </summary>
        bool SetCalFileValue(int fileN, int index, double value);

        bool GetCalFileValue(int fileN, int index, out double value);

        /// <summary>Writes value[0 .. endindex - startindex - 1] to the indexes startindex .. endindex - 1.</summary>
        bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value);

        /// <summary>
        /// Reads indexes startindex to endindex - 1, like SetCalFileRangeValue. For example,
        /// startindex 2 and endindex 5 give 3 values.
        /// </summary>
        bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value);

        /// <summary>
        /// WriteCalFile stores the cleared file in flash, and ReadCalFile reloads what flash holds.
        /// </summary>
        void ClearCalFile(int fileN);

        /// <summary>Stores the cal file in the module's flash.</summary>
        void WriteCalFile(int fileN);

        /// <summary>Reloads the cal file from the module's flash.</summary>
        void ReadCalFile(int fileN);

        /// <summary>Reloads every cal file from the module's flash.</summary>
        void ReloadCalData();

        /// <summary>The module's test points and their values, by name.</summary>
        IDictionary<string, double> GetAllTestPoints();

        /// <summary>
        /// Measures the named test point, one of the names GetAllTestPoints returns.
        /// </summary>
        double MeasureTestPoint(string Name);

        /// <summary>The latch of this name, or null when the module has none.</summary>
        IPimLatchAccess GetLatch(string latchName);

        IEnumerable<string> GetSupportedLatchNames();
    }
}
