/*
 * Supplies HWCapabilityAlgorithm instances for the request labelled HWCapability.
 * ConstructAlgorithm returns one cached instance per builder, created on the first call, while
 * internal callers get a new instance each time.
 */
namespace Agilent.SAPhysics.HWCapability
{
    using Agilent.Physics;
    using Agilent.SAPhysics;
    #region Using directives
    using System.Collections;

    #endregion

    [Request("HWCapability")]
    public class HWCapabilityAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        protected IPhysicsAlgorithm m_Algorithm;
        public HWCapabilityAlgorithmBuilder()
        {
            m_Algorithm = null;
        }
        /// <summary>
        /// Later calls return the first instance whatever server is passed.
        /// </summary>
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            if (m_Algorithm == null)
            {
                m_Algorithm = new HWCapabilityAlgorithm(server);
            }
            return m_Algorithm;
        }
        /// <summary>
        /// Bypasses the cache, so internal users never share the cached instance's handlers or
        /// results.
        /// </summary>
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            return new HWCapabilityAlgorithm(server);
        }
    }
}
