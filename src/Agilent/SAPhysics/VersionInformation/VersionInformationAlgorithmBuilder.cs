/*
 * Supplies VersionInformationAlgorithm objects for requests tagged "VersionInformation":
 * ConstructAlgorithm caches one instance and returns it on every call, while
 * ConstructAlgorithmForInternalUse creates a new one each time.
 */
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.VersionInformation
{
	[RequestAttribute("VersionInformation")]
	public class VersionInformationAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
		protected IPhysicsAlgorithm m_Algorithm;

		public VersionInformationAlgorithmBuilder()
		{
			m_Algorithm = null;
		}

		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
		{
			// Later calls reuse the first instance, so its server is fixed by the first caller.
			if (m_Algorithm == null)
			{
				m_Algorithm = new VersionInformationAlgorithm(server);
			}
			return m_Algorithm;
		}

		public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
		{
			return new VersionInformationAlgorithm(server);
		}

	}
}
