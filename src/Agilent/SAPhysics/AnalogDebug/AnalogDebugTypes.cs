/*
 * Request and reply types for analog debug calls. AnalogDebugParameters picks GetTestpointList or
 * MeasureTestpoint and names a test point. CompleteEventArgs returns a test point list or a read
 * value, each set only through its setter method. Listeners are added or removed per Guid.
 */
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.AnalogDebug
{
	public enum CommandEnum
	{
		GetTestpointList,
		MeasureTestpoint
	}

	[Serializable]
	public class AnalogDebugParameters : PhysicsParameters
	{
		public CommandEnum Command { get; set; }

		/// <summary>A name of the test point list: module prefix, "_", test point.</summary>
		public string SelectedTestpoint { get; set; }
	}

	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
		public string[] TestpointList { get; private set; }

		public double TestpointReadValue { get; private set; }

		public void SetTestpointList(string[] testpoints)
		{
			TestpointList = testpoints;
		}

		public void SetTestpointReadValue(double value)
		{
			TestpointReadValue = value;
		}
	}

	/// <summary>
	/// The args parameter is typed as object, so a handler must cast it before reading the list or
	/// the value.
	/// </summary>
	public delegate void CompleteHandler(object sender, object args);

	public interface IAnalogDebugEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteHandler handler, Guid guid);
	}
}
