// Stand-in for the PXI chassis driver's multiple-module (MIMO) trigger routing: the simulated chassis has no
// trigger lines to route; a route needs its connected modules.
namespace Agilent.ObtPhysics
{
    public partial class PimChassis
    {
        public bool SetupMimoConfiguration(int[] connectedModules, bool isMaster, int zeroIndexModuleNumber, bool isSource)
        {
            return connectedModules != null;
        }
    }
}
