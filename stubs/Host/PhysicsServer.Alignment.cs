// Stand-in for the PhysicsServer host's alignment service: it builds each alignment by name with the
// builder registered for "Alignment".
namespace Agilent.Physics
{
    public partial class PhysicsServer
    {
        /// <summary>The algorithm of the named alignment; null when no module has it.</summary>
        public IPhysicsAlgorithm GetAlignment(string alignmentName)
        {
            PhysicsAlignmentAlgorithmBuilder builder = (PhysicsAlignmentAlgorithmBuilder)GetBuilder("Alignment");
            PhysicsAlgorithm algorithm = builder.ConstructAlgorithm(this, alignmentName) as PhysicsAlgorithm;
            if (algorithm != null)
            {
                algorithm.m_myBuilder = builder;
            }
            return algorithm;
        }
    }
}
