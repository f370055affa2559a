/*
 * Registered under the request name "AssemblyUpdate". ConstructAlgorithm creates one
 * AssemblyUpdateAlgorithm on first use and returns that same instance afterwards, while
 * ConstructAlgorithmForInternalUse builds a new one on every call and ignores its args.
 */
using System.Collections;

using Agilent.Physics;
using Agilent.Physics.Logging;

namespace Agilent.SAPhysics.AssemblyUpdate
{
    [RequestAttribute("AssemblyUpdate")]
    public class AssemblyUpdateAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        protected IPhysicsAlgorithm m_Algorithm;

        public AssemblyUpdateAlgorithmBuilder()
        {
            m_Algorithm = null;
        }

        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            if (m_Algorithm == null)
            {
                // Only the first server passed in is bound; later calls return the cached
                // algorithm.
                m_Algorithm = new AssemblyUpdateAlgorithm(server);
            }

            return m_Algorithm;
        }

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server,
                                                                           Hashtable args)
        {
            return new AssemblyUpdateAlgorithm(server);
        }
    }
}
