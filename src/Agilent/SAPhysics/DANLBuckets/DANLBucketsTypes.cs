/*
 * Types of a DANLBuckets request. Its parameters and result add no members to PhysicsParameters
 * and PhysicsResultEventArgs, and only the Guid-keyed completion handler registration is declared.
 */
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.DANLBuckets
{
	[Serializable]
	public class DANLBucketsParameters : PhysicsParameters
	{
	}

	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
	}

	public delegate void CompleteEventHandler(object sender, object args);

	public interface IDANLBucketsEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
	}
}
