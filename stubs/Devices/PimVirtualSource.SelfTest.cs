// Stand-in for a fault of the simulated source that the self tests find: its RF output stays off.
namespace Agilent.ObtPhysics
{
    public partial class PimVirtualSource
    {
        /// <summary>A fault that keeps the RF output off, whatever the source is set to.</summary>
        public bool RfOutputFault { get; set; }
    }
}
