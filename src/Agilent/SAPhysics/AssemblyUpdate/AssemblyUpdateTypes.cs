using System;
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.AssemblyUpdate
{
    /// <summary>
    /// FIND lists reprogrammable assemblies. UPDATE programs the one named in TargetLocation from
    /// DataFileName.
    /// </summary>
    public enum CommandEnum
    {
        FIND,
        UPDATE
    }

    /// <summary>A reprogrammable assembly: its module, index and identity, and its FPGA's version.</summary>
    [Serializable]
    public class TargetAssembly
    {
        /// <summary>The module's HwDeploymentType.</summary>
        public object TargetHw { get; set; }

        /// <summary>Index of the assembly in the module's assembly headers.</summary>
        public string TargetSpecifier { get; set; }

        public string TargetDescription { get; set; }

        /// <summary>"hardware id.revision".</summary>
        public string TargetHardwareIdRev { get; set; }

        /// <summary>
        /// The FPGA version code read from the module during FIND.
        /// </summary>
        public string TargetRevision { get; set; }

        /// <summary>Extension of the files the FPGA is programmed from.</summary>
        public string UpdateFormat { get; set; }
    }

    [Serializable]
    public class AssemblyUpdateParameters : PhysicsParameters
    {
        public CommandEnum Command { get; set; }

        public string DataFileName { get; set; }

        public TargetAssembly TargetLocation { get; set; }
    }

    /// <summary>
    /// Serializable, and so is the TargetAssembly it carries, because the args go to remoting
    /// clients through BeginInvoke.
    /// </summary>
    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        public CommandEnum CommandExecuted { get; set; }

        /// <summary>The TargetAssembly items FIND found.</summary>
        public ArrayList TargetAssemblies { get; set; }
    }

    public delegate void CompleteHandler(object sender, object args);

    public interface IAssemblyUpdateEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteHandler handler, Guid guid);
    }
}
