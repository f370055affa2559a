// Stand-in for the PXI chassis driver's multiple-module (MIMO) trigger routing: the chassis keeps the route
// a source or receiver module sets up.
namespace Agilent.ObtPhysics
{
    public partial class PimChassis
    {
        /// <summary>The modules the trigger route connects, counted from 0.</summary>
        public int[] MimoConnectedModules { get; private set; }

        /// <summary>The module that drives the route.</summary>
        public int MimoMasterModule { get; private set; } = -1;

        /// <summary>Routes the chassis' trigger lines between the connected modules, driven by the module when it is the master.</summary>
        public bool SetupMimoConfiguration(int[] connectedModules, bool isMaster, int zeroIndexModuleNumber, bool isSource)
        {
            if (connectedModules == null)
            {
                return false;
            }
            MimoConnectedModules = (int[])connectedModules.Clone();
            if (isMaster)
            {
                MimoMasterModule = zeroIndexModuleNumber;
            }
            return true;
        }
    }
}
