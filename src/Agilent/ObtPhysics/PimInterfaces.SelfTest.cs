namespace Agilent.ObtPhysics
{
    public partial interface IPimDiagAccess
    {
        /// <summary>Runs the module's own self test, logging to the named log; true when it passes.</summary>
        bool RunSelfTest(string logFileName, bool closeLog);
    }
}
