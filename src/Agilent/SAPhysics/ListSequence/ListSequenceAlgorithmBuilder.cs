/*
 * Builds the ListSequenceAlgorithm for "ListSequence" requests, passing it the shared
 * CaptureManager instance. ConstructAlgorithm creates the algorithm on its first call and returns
 * that same object afterwards, while ConstructAlgorithmForInternalUse returns a new one on every
 * call.
 */
using System.Collections;

using Agilent.Physics;
using Agilent.Physics.Logging;
using Agilent.SAPhysics;

namespace Agilent.SAPhysics.ListSequence
{
    [RequestAttribute("ListSequence")] 
    public class ListSequenceAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        protected IPhysicsAlgorithm m_Algorithm;

        /// <summary>
        /// ListSequenceAlgorithmBuilder constructor
        /// </summary>
        public ListSequenceAlgorithmBuilder()
        {
            m_Algorithm = null;           
        }

        /// <summary>
        /// Constructs the ListSequence algorithm.
        /// </summary>
        /// <param name="server">The PhysicsServer to pass the PhysicsAlgorithmBuilder to the PhysicsAlgorithm.</param>
        /// <returns>The ListSequence parameters.</returns>
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            // Created on first use; later requests all share this one instance and its state.
            if (m_Algorithm == null)
            {
                HADS.CaptureManager captureManager = HADS.CaptureManager.Instance;
                m_Algorithm = new ListSequenceAlgorithm(server, captureManager);
            }
            return m_Algorithm;
        }

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, System.Collections.Hashtable args)
        {
            // A new instance on each call, separate from the cached one, though both use the same
            // CaptureManager.
            HADS.CaptureManager captureManager = HADS.CaptureManager.Instance;           
            return new ListSequenceAlgorithm(server, captureManager);
        }
    }
}
