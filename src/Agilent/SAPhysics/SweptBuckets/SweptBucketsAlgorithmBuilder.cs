/*
 * Builds SweptBucketsAlgorithm objects for requests tagged "SweptBuckets". ConstructAlgorithm
 * creates the algorithm on its first call and returns that same instance afterwards, so every
 * caller shares one set of handler tables and inputs; ConstructAlgorithmForInternalUse bypasses
 * that cache.
 */
using System.Collections;
using Agilent.Physics;
using Agilent.Physics.Logging;

namespace Agilent.SAPhysics.SweptBuckets
{
	[RequestAttribute("SweptBuckets")]
	public class SweptBucketsAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
		// Private fields

		protected IPhysicsAlgorithm m_Algorithm;

		// Constructor

		public SweptBucketsAlgorithmBuilder()
		{
			m_Algorithm = null;
		}

		// Overriden public method

		public override IPhysicsAlgorithm ConstructAlgorithm(Agilent.Physics.PhysicsServer server)
		{
			if (m_Algorithm == null)
			{
				m_Algorithm = new SweptBucketsAlgorithm(server);
			}
			return m_Algorithm;
		}

		/*-----------------------------------------------------------------
    	 *  Special interface for internal PHYSICS usage. (XRx currently)
    	---------------------------------------------------------------------*/
		public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(Agilent.Physics.PhysicsServer server,
		                                                                   Hashtable args)
		{
			// Each call yields a separate algorithm that is not stored in m_Algorithm, and args is
			// not read.
			return new SweptBucketsAlgorithm(server);
		}

	}
}
