// Stand-in for the PhysicsServer host's request factory (Agilent.Physics.PhysicsRequestFactory): builds
// the client-side request of an alignment through the host's alignment service.
using Agilent.SAPhysics.Alignment;

namespace Agilent.Physics
{
    public partial class PhysicsRequestFactory
    {
        private readonly PhysicsServer m_Server;

        public PhysicsRequestFactory(PhysicsServer server)
        {
            m_Server = server;
        }

        /// <summary>The request of the named alignment, or null when no module has it.</summary>
        public object ConstructAlignment(string alignmentName)
        {
            IPhysicsAlgorithm algorithm = m_Server.GetAlignment(alignmentName);
            return algorithm == null ? null : new AlignmentRequest(algorithm);
        }
    }
}
