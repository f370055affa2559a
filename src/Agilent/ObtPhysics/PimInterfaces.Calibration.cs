using System.Collections;
using System.Collections.Generic;

namespace Agilent.ObtPhysics
{
    /// <summary>Calibration values and cal files of a module.</summary>
    public partial interface IPimDiagAccess
    {
        /// <summary>Overrides the named calibration value.</summary>
        void SetValueInCalibration(string cmd, double input);

        /// <summary>The named calibration value: its override, else the value in the cal data.</summary>
        double GetValueInCalibration(string cmd);

        /// <summary>
        /// Drops every override made by SetValueInCalibration, so GetValueInCalibration returns the
        /// values in the cal data again.
        /// </summary>
        void ClearCalOverrides();

        /// <summary>Number of values in the cal file.</summary>
        int GetCalFileSize(int calFileNumber);

        /// <summary>Cal file number plus the offset to description, prefixed.</summary>
        Hashtable GetCalFileMap(int pimCalFileOffsetMinimum, string prefix);

        /// <summary>Cal file numbers plus the offset.</summary>
        List<int> GetCalFileIds(int pimCalFileOffsetMinimum, string prefix);
    }
}
