// Stand-in for the M9430A module driver utilities (Agilent.ObtPhysics.ModuleDriver): creating the
// B2 modules, the multiple-chassis configuration and the PXI addresses of the chassis' modules.
using System.Diagnostics;

namespace Agilent.ObtPhysics.ModuleDriver
{
    public static class PimB2ModuleUtility
    {
        /// <summary>Creates and opens the receiver and source modules at the given addresses.</summary>
        public static void CreatePimB2Modules(string receiverAddress, string sourceAddress, string driverOptions, bool isSimulated,
            out PimB2Receiver receiver, out PimB2Source source, SourceLevels debugLevelSource)
        {
            receiver = new PimB2Receiver(receiverAddress);
            source = new PimB2Source(sourceAddress);
            receiver.SetTraceLevel(debugLevelSource);
            source.SetTraceLevel(debugLevelSource);
            receiver.Open();
            source.Open();
        }

        /// <summary>Releases the driver's modules.</summary>
        public static void ClearPimB2Modules()
        {
        }

        /// <summary>Multiple-chassis operation is not configured on this controller.</summary>
        public static MimoConfig GetMimoConfig()
        {
            return new MimoConfig { MIMOModeFlag = false, MIMOChassisNumber = 1 };
        }
    }

    public static class ModuleUtility
    {
        /// <summary>PXI address of the first module of the given model in the chassis.</summary>
        public static string GetPXIAddress(string model)
        {
            return model == "M9300" ? "PXI0::CHASSIS1::SLOT10::FUNC0::INSTR" : "";
        }
    }
}
