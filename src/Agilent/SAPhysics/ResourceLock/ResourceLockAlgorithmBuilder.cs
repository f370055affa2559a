/*
 * Builds ResourceLockAlgorithm objects for the "ResourceLock" request, each given the object from
 * HADS.ResourceManager.Instance. ConstructAlgorithm creates one on its first call and returns it
 * afterwards, so its handler tables and last result are shared by every caller.
 * ConstructAlgorithmForInternalUse returns a new object each time and ignores args.
 */
using System.Collections;
using Agilent.Physics;
using Agilent.Physics.Logging;

namespace Agilent.SAPhysics.ResourceLock
{
    [RequestAttribute("ResourceLock")]
    public class ResourceLockAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        protected IPhysicsAlgorithm m_Algorithm;

        public ResourceLockAlgorithmBuilder()
        {
            m_Algorithm = null;
        }

        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            if (m_Algorithm == null)
            {
                HADS.ResourceManager resourceManager = HADS.ResourceManager.Instance;
                m_Algorithm = new ResourceLockAlgorithm(server, resourceManager);
            }

            return m_Algorithm;
        }

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            HADS.ResourceManager resourceManager = HADS.ResourceManager.Instance;

            return new ResourceLockAlgorithm(server, resourceManager);
        }
    }
}
