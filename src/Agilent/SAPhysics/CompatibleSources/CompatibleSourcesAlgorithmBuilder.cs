/*
 * Supplies CompatibleSourcesAlgorithm instances to the physics server. ConstructAlgorithm creates
 * one on first call and returns that same instance afterwards, so its handler table is shared
 * across requests. ConstructAlgorithmForInternalUse returns a new instance on every call and
 * ignores args.
 */
using Agilent.Physics;
using System.Collections;

namespace Agilent.SAPhysics.CompatibleSources
{
	[RequestAttribute("CompatibleSources")]
	public class CompatibleSourcesAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
        protected IPhysicsAlgorithm m_Algorithm;

		public CompatibleSourcesAlgorithmBuilder()
		{
            m_Algorithm = null;
		}

		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
		{
			if(m_Algorithm == null)
			{
				m_Algorithm = new CompatibleSourcesAlgorithm(server);
			}
			return m_Algorithm;
		}

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {            
            return new CompatibleSourcesAlgorithm(server);
        }
	}
}
