using System.Collections;

using Agilent.Physics;
using Agilent.Physics.Logging;

namespace Agilent.SAPhysics.LatchAccess
{
    [RequestAttribute("LatchAccess")]
    public class LatchAccessAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        protected IPhysicsAlgorithm m_Algorithm;

        /// <summary>
        /// LatchAccessAlgorithmBuilder constructor
        /// </summary>
        public LatchAccessAlgorithmBuilder()
            : base()
        {
            m_Algorithm = null;
        }

        /// <summary>
        /// Constructs the Latch Access algorithm.
        /// </summary>
        /// <param name="server">The PhysicsServer to pass the PhysicsAlgorithmBuilder to the PhysicsAlgorithm.</param>
        /// <returns>The Latch Access algorithm.</returns>
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            // Only the first call builds the algorithm. Later calls return that same instance,
            // even if they pass a different server.
            if (m_Algorithm == null)
            {
                m_Algorithm = new LatchAccessAlgorithm(server);
            }
            return m_Algorithm;
        }

        /// <summary>
        /// This always returns a new instance, which is not stored in m_Algorithm. The args table
        /// is not used.
        /// </summary>
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            return new LatchAccessAlgorithm(server);
        }
    }
}
