/*
 * Supplies AlignmentDataAlgorithm instances for the request name "AlignmentData", sharing one
 * cached instance for ordinary requests and creating a separate one for internal use.
 */
using System.Collections;

using Agilent.Physics;

using Agilent.SAPhysics;

using Agilent.ObtPhysics;


namespace Agilent.SAPhysics.AlignmentData
{
    /// <summary>
    /// AlignmentDataAlgorithmBuilder summary.
    /// </summary>

    [RequestAttribute("AlignmentData")]
    public class AlignmentDataAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        #region Private Variables
        protected IPhysicsAlgorithm m_Algorithm;
        #endregion

        public AlignmentDataAlgorithmBuilder()
        {
            m_Algorithm = null;
        }
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            // Only the first call's server is used; later calls return that same instance whatever
            // server they pass.
            if (m_Algorithm == null)
            {
                m_Algorithm = new AlignmentDataAlgorithm(server);
            }

            return m_Algorithm;
        }
        /// <summary>
        /// Builds a new instance every call, apart from the cached one; args is ignored.
        /// </summary>
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            return new AlignmentDataAlgorithm(server);
        }
    } // public class AlignmentDataAlgorithmBuilder
}
