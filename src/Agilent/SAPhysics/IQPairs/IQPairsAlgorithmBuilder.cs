/*
 * Supplies IQPairsAlgorithm instances for the request labelled IQPairs: ConstructAlgorithm creates
 * one instance per builder on first use and reuses it, while ConstructAlgorithmForInternalUse
 * creates a fresh one on every call.
 */
namespace Agilent.SAPhysics.IQPairs
{
    using Agilent.Physics;
    using Agilent.SAPhysics;
    #region Using directives
    using System.Collections;

    #endregion

    [Request("IQPairs")]
    public class IQPairsAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        protected IPhysicsAlgorithm m_Algorithm;
        public IQPairsAlgorithmBuilder()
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
                m_Algorithm = new IQPairsAlgorithm(server);
            }
            return m_Algorithm;
        }
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            return new IQPairsAlgorithm(server);
        }
    }
}
