/*
 * Types of the CRF source self-test: the parameters add nothing to PhysicsParameters, and the
 * result carries one failure flag, which SetIsTestFail sets. Handlers register with a Guid.
 */
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.CRFSSelfTest
{
	[Serializable]
	public class CRFSSelfTestParameters : PhysicsParameters
	{
	}

	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
		public bool IsTestFail { get; private set; }

		public void SetIsTestFail(bool testFailed)
		{
			IsTestFail = testFailed;
		}
	}

	public delegate void CompleteEventHandler(object sender, object args);

	public interface ICRFSSelfTestEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
	}
}
