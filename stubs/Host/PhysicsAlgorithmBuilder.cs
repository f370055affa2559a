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
