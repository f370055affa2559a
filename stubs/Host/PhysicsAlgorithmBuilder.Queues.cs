// Stand-in for the PhysicsServer host's request queues: the queues a host with several of them runs
// requests on, and the builder's algorithm of a queue.
namespace Agilent.Physics
{
    /// <summary>The host's request queues.</summary>
    public enum PhysicsQueues
    {
        DefaultQueue,
        PowerServoQueue
    }

    public abstract partial class PhysicsAlgorithmBuilder
    {
        /// <summary>Returns the algorithm that serves client requests on a queue; one algorithm serves every queue unless the builder says otherwise.</summary>
        public virtual IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server, int queue = 0)
        {
            return ConstructAlgorithm(server);
        }
    }
}
