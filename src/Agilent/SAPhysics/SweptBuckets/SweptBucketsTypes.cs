/*
 * Declares the swept bucket measurement's types: empty parameters and complete args, new-data args
 * with a bucket count, and an events interface with the same eight Add and Remove members as the
 * stepped bucket one. Here CompleteEventArgs derives straight from PhysicsResultEventArgs, so it
 * does not inherit NumberOfBuckets.
 */
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.SweptBuckets
{
	[Serializable]
	public class SweptBucketsParameters : PhysicsParameters
	{
	}

	[Serializable]
	public class NewDataEventArgs : PhysicsResultEventArgs
	{
		public int NumberOfBuckets { get; private set; }
	}

	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
	}

	public delegate void CompleteEventHandler(object sender, object args);

	public delegate void NewDataEventHandler(object sender, object args);

	public interface ISweptBucketsEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void AddNewDataEventHandler(NewDataEventHandler handler, Guid guid);
		void RemoveNewDataEventHandler(NewDataEventHandler handler, Guid guid);
		void AddTriggerEventHandler(EventHandler handler, Guid guid);
		void RemoveTriggerEventHandler(EventHandler handler, Guid guid);
		void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid);
		void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler handler, Guid guid);
	}
}
