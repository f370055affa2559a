/*
 * Carries an RFIO self test request and its result: a client sets a RFIOSelfTestType in
 * RFIOSelfTestParameters and registers a CompleteEventHandler under a Guid. The handler gets args
 * as object, so reading IsTestFail takes a cast to this namespace's CompleteEventArgs.
 */
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.RFIOSelfTest
{
    /// <summary>Which part of the RFIO self test runs.</summary>
    public enum RFIOSelfTestType
    {
        All,
        FPGAVersion,
        PowerLevel,
        Loopback,
        ListSequence
    }

    [Serializable]
    public class RFIOSelfTestParameters : PhysicsParameters
    {
        public RFIOSelfTestType TestType { get; set; }
    }

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        public bool IsTestFail { get; private set; }

        /// <summary>
        /// IsTestFail has a private setter, so this method is its only writer, and it reads false
        /// until called.
        /// </summary>
        public void SetIsTestFail(bool testFailed)
        {
            IsTestFail = testFailed;
        }
    }

    public delegate void CompleteEventHandler(object sender, object args);

    public interface IRFIOSelfTestEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
        void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
    }
}
