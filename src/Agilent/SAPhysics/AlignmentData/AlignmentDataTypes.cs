/*
 * Request and reply types for alignment data calls. AlignmentDataParameters carries a command, the
 * product family member, a cal file number, a single index or an index range expression, and
 * scalar or array input. CompleteEventArgs carries the scalar or array output back. Completion
 * listeners are added or removed through IAlignmentDataEventsAlgorithm, each under a Guid.
 */
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.AlignmentData
{
    public enum CommandType
    {
        Init,
        Reset,
        SetCalValues,
        GetCalValues,
        ClearCalFile,
        WriteCalFile,
        Store,
        ReadCalFile,
        ReloadCalData
    }

    public enum ProductFamilyMember
    {
        PowerAmp
    }

    [Serializable]
    public class AlignmentDataParameters : PhysicsParameters
    {
        public CommandType Command { get; set; }

        public ProductFamilyMember FamilyMember { get; set; }

        /// <summary>Cal file number: MPA 5500-5999, receiver 6000-6990, frequency reference 6991-6999, source 7000-7999.</summary>
        public int FileNumber { get; set; }

        public int Index { get; set; }

        /// <summary>Empty for one index, or "Index >= L AND Index < H".</summary>
        public string IndexExpression { get; set; }

        public double InputData { get; set; }

        public double[] InputDataArr { get; set; }
    }

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>
        /// The outputs have private setters, so only SetOutputData and SetOutputDataArr fill them.
        /// SetOutputDataArr keeps the array reference it is given, not a copy.
        /// </summary>
        public double OutputData { get; private set; }

        public double[] OutputDataArr { get; private set; }

        public void SetOutputData(double data)
        {
            OutputData = data;
        }

        public void SetOutputDataArr(double[] data)
        {
            OutputDataArr = data;
        }
    }

    /// <summary>
    /// The args parameter is typed as object, so a handler must cast it before it can read any
    /// output.
    /// </summary>
    public delegate void CompleteEventHandler(object sender, object args);

    public interface IAlignmentDataEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
    }
}
