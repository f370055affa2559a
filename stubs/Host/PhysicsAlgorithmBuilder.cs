// Stand-in for the PhysicsServer host's builder contract: PhysicsAlgorithmBuilder and the RequestAttribute
// that names the request a builder serves.
using System;
using System.Collections;

namespace Agilent.Physics
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class RequestAttribute : Attribute
    {
        public RequestAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public abstract partial class PhysicsAlgorithmBuilder
    {
        /// <summary>Returns the algorithm that serves client requests.</summary>
        public abstract IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server);

        /// <summary>Returns an algorithm another algorithm runs internally.</summary>
        public abstract IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args);
    }
}

namespace Agilent.Physics
{
    /// <summary>Builder of the alignment request: one algorithm per alignment name, in groups.</summary>
    public abstract partial class PhysicsAlignmentAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        /// <summary>Alignment names (ArrayList) by group name.</summary>
        public abstract Hashtable AlignmentsHT { get; }

        /// <summary>Group names in the order their alignments run.</summary>
        public abstract ArrayList GroupsList { get; }

        /// <summary>Returns the algorithm of the named alignment, or null when there is none.</summary>
        public abstract IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server, string name);

        public abstract IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, string name, Hashtable args);
    }
}
