// Stand-in for the PhysicsServer host's record of the algorithm that executed last, by which an algorithm
// knows whether the hardware still holds its own settings.
namespace Agilent.Physics
{
    public abstract partial class PhysicsAlgorithm
    {
        /// <summary>The algorithm of the request the server executed last; null before the first one.</summary>
        protected internal static IPhysicsAlgorithm m_PreviousAlgorithm;
    }
}
