// Stand-in for the PhysicsServer host's alignment framework: IPhysicsAlignmentAlgorithm2, the alignment
// name and group attributes, ExecutionStatus, and the members of PhysicsAlgorithm and PhysicsParameters
// that alignments use.
using System;
using System.Threading;

namespace Agilent.Physics
{
    /// <summary>An alignment as the host's alignment manager sees it.</summary>
    public interface IPhysicsAlignmentAlgorithm2 : IPhysicsAlgorithm
    {
        string AlignmentGroup();

        string AlignmentName();

        /// <summary>True when the alignment is due at this time and these thermometer readings.</summary>
        bool AlignmentRequired(ITimeTemperatureStamp ttStamp);

        /// <summary>Makes the alignment due until it next runs.</summary>
        void ForceAutoAlignment();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class AlignmentGroupAttribute : Attribute
    {
        public AlignmentGroupAttribute(string group)
        {
            Group = group;
        }

        public string Group { get; private set; }
    }

    /// <summary>The name, or the names of the instances, of the alignment a class runs.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class AlignmentNameAttribute : Attribute
    {
        private readonly string[] m_Names;

        public AlignmentNameAttribute(params string[] names)
        {
            m_Names = names;
        }

        public string Name
        {
            get { return m_Names[0]; }
        }

        public int NumNames
        {
            get { return m_Names.Length; }
        }

        public AlignmentNameAttribute GetNameAttribute(int instance)
        {
            return new AlignmentNameAttribute(m_Names[instance]);
        }

        /// <summary>Index of the instance with this name; -1 when none has it.</summary>
        public int GetNameInstance(string name)
        {
            return Array.IndexOf(m_Names, name);
        }
    }

    public enum ExecutionStatus
    {
        DONE,
        RUNNING
    }

    public partial class PhysicsParameters
    {
        /// <summary>The host's id of the request.</summary>
        public Guid RequestID { get; set; }
    }

    public abstract partial class PhysicsAlgorithm
    {
        /// <summary>Alignments decide whether they are due under its read lock.</summary>
        protected static readonly ReaderWriterLockSlim sm_AlignmentRequiredAccessLock = new ReaderWriterLockSlim();

        /// <summary>The builder the host constructed the algorithm with.</summary>
        protected internal PhysicsAlgorithmBuilder m_myBuilder;

        public ExecutionStatus ExecutionStatus { get; set; }

        public virtual bool IsAlignAllNow()
        {
            return true;
        }

        public virtual bool IsPowerUpAlign()
        {
            return false;
        }

        public virtual bool IsScheduledAlignment()
        {
            return false;
        }

        /// <summary>Hands the host a result for the client that made the request.</summary>
        protected void FireBaseComplete(Guid guid, PhysicsResultEventArgs e, Guid requestId)
        {
            // The host hands the result on to its own listeners; there are none here.
        }
    }
}
