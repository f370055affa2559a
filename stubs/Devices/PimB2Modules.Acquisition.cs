// Stand-ins for the M9300A frequency reference and the PXI chassis drivers, their part that acquisitions
// use: the reference selection and the chassis' trigger routing for multiple-chassis operation.
namespace Agilent.ObtPhysics
{
    public partial class PimM9300aReference
    {
        public FrequencyReferenceType ReferenceSource { get; private set; }

        public double ExternalReferenceFrequency { get; private set; }

        public void Setup(FrequencyReferenceType source, double externalReferenceFrequency)
        {
            ReferenceSource = source;
            ExternalReferenceFrequency = externalReferenceFrequency;
        }
    }

    public partial class PimChassis
    {
        /// <summary>Modules whose triggers the chassis routes together, and the module the routing was set up for.</summary>
        public int[] MimoConnectedModules { get; private set; }

        public int MimoModuleNumber { get; private set; }

        public bool SetupMimoConfiguration(int[] connectedModules, bool useEtherSync, int zeroIndexModuleNumber, bool isSource)
        {
            MimoConnectedModules = connectedModules;
            MimoModuleNumber = zeroIndexModuleNumber;
            return connectedModules != null;
        }
    }
}
