/*
 * Builds RFIOSelfTestAlgorithm objects for the "RFIOSelfTest" request. ConstructAlgorithm creates
 * one on its first call and returns that same object afterwards, while
 * ConstructAlgorithmForInternalUse creates a new one each time and ignores its args.
 */
using System.Collections;
using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics;

namespace Agilent.SAPhysics.RFIOSelfTest
{
    [RequestAttribute("RFIOSelfTest")]
    public class RFIOSelfTestAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        protected IPhysicsAlgorithm m_Algorithm;

        public RFIOSelfTestAlgorithmBuilder()
        {
            m_Algorithm = null;
        }

        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            // Lazy creation, so the server passed on later calls is not used.
            if (m_Algorithm == null)
            {
                m_Algorithm = new RFIOSelfTestAlgorithm(server);
            }

            return m_Algorithm;
        }

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            return new RFIOSelfTestAlgorithm(server);
        }
    }
}
