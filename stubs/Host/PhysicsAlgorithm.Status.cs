// Stand-in for the PhysicsServer host's algorithm framework: the status requests' members.
namespace Agilent.Physics
{
    public abstract partial class PhysicsAlgorithm
    {
        /// <summary>When true the server synchronizes the hardware before the next request.</summary>
        protected bool ForceSyncWithHW { get; set; }
    }
}
