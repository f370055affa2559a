/*
 * Creates the power-acquisition physics algorithm for "PowerAcquisition" requests, in two ways:
 * the public path creates one instance on first use and keeps it, while the internal path returns
 * a new instance on every call.
 */
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.PowerAcquisition
{
    [RequestAttribute("PowerAcquisition")]
    public class PowerAcquisitionAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        protected IPhysicsAlgorithm m_Algorithm;
        public PowerAcquisitionAlgorithmBuilder()
            : base()
        {
            m_Algorithm = null;
        }

        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            // Later calls return the cached instance even if they pass a different server.
            if (m_Algorithm == null)
            {
                m_Algorithm = new PowerAcquisitionAlgorithm(server);
            }

            return m_Algorithm;
        }

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, System.Collections.Hashtable args)
        {
            // This path skips the cache, so each internal caller gets its own instance, and args
            // is ignored.
            return new PowerAcquisitionAlgorithm(server);
        }
    }
}
