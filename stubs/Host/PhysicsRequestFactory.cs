// Stand-in for the PhysicsServer host's request factory (Agilent.Physics.PhysicsRequestFactory): builds
// the client-side request of an alignment through the builder registered as the alignment builder.
using System.Collections;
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

        /// <summary>The request of the named alignment, or null when no alignment builder knows it.</summary>
        public object ConstructAlignment(string alignmentName)
        {
            Hashtable builders = SAHardwareControlFactory.Instance.AlgorithmBuilders;
            if (builders == null)
            {
                return null;
            }
            foreach (object builder in builders.Values)
            {
                PhysicsAlignmentAlgorithmBuilder alignmentBuilder = builder as PhysicsAlignmentAlgorithmBuilder;
                IPhysicsAlgorithm algorithm = alignmentBuilder == null ? null : alignmentBuilder.ConstructAlgorithm(m_Server, alignmentName);
                if (algorithm != null)
                {
                    return new AlignmentRequest(algorithm);
                }
            }
            return null;
        }
    }
}
