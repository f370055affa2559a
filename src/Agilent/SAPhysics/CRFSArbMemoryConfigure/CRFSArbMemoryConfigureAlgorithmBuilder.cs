/*
 * Supplies CRFSArbMemoryConfigureAlgorithm instances to the physics server. ConstructAlgorithm
 * creates one instance on first call and returns it afterwards, so all requests share its fields
 * and event handlers. ConstructAlgorithmForInternalUse builds a separate instance on every call
 * and ignores args. Both pass in the ResourceManager singleton.
 */
using Agilent.Physics;
using System.Collections;
using HADS;

namespace Agilent.SAPhysics.CRFSArbMemoryConfigure
{
	[RequestAttribute("CRFSArbMemoryConfigure")]
	public class CRFSArbMemoryConfigureAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
        protected IPhysicsAlgorithm m_Algorithm;
		public CRFSArbMemoryConfigureAlgorithmBuilder()
		{
            m_Algorithm = null;
		}
		
		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
		{
			if(m_Algorithm == null)
			{
                ResourceManager resourceManager = ResourceManager.Instance;
				m_Algorithm = new CRFSArbMemoryConfigureAlgorithm(server, resourceManager);
			}
			return m_Algorithm;
		}

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            ResourceManager resourceManager = ResourceManager.Instance;
            return new CRFSArbMemoryConfigureAlgorithm(server, resourceManager);
        }
	}
}
