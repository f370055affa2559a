using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.Alignment
{
	/// <summary>
	/// The parameter set is marked serializable, so it can go through .NET serialization. For
	/// TemperatureCorrections, Data must hold a bool; PimAlignmentAlgorithm.Execute casts it.
	/// </summary>
	[Serializable]
	public class AlignmentParameters : PhysicsParameters
	{
		/// <summary>Number of alignments in the sequence this one runs in.</summary>
		public int TotalCount { get; set; }

		/// <summary>Index of this alignment in its sequence.</summary>
		public int CurrentIndex { get; set; }

		/// <summary>Alignment specific data (TemperatureCorrections: temperature compensation on).</summary>
		public object Data { get; set; }

		/// <summary>Header written to the alignment history before the alignment.</summary>
		public object AlignmentHeader { get; set; }
	}

	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
	}

	/// <summary>
	/// Completion arguments are typed as object, so handlers must cast them themselves.
	/// </summary>
	public delegate void CompleteEventHandler(object sender, object args);

	/// <summary>
	/// Each handler is added and removed together with a Guid.
	/// </summary>
	public interface IAlignmentEventsAlgorithm
	{
		void AddBeginEventHandler(EventHandler handler, Guid guid);
		void RemoveBeginEventHandler(EventHandler handler, Guid guid);
		void AddEndEventHandler(EventHandler handler, Guid guid);
		void RemoveEndEventHandler(EventHandler handler, Guid guid);
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
	}
}
