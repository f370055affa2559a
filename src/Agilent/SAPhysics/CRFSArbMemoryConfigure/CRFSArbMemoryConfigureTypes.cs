using System;
using System.Collections.Generic;
using Agilent.Physics;

namespace Agilent.SAPhysics.CRFSArbMemoryConfigure
{
	/// <summary>
	/// The kinds of request one ARB memory call can carry.
	/// </summary>
	public enum Operation
	{
		Initiate,
		Load,
		Delete,
		DeleteAll
	}

	/// <summary>What an ARB memory entry holds: I/Q samples, or a sequence of waveforms.</summary>
	public enum DataType
	{
		IQ,
		Q,
		Sequence
	}

	/// <summary>The sets of equipment an algorithm uses, as queue ids.</summary>
	public enum PhysicsInstruments
	{
		Receiver
	}

	[Serializable]
	public class CRFSArbMemoryConfigureParameters : PhysicsParameters
	{
		public Guid ResourceHandle { get; set; }
		public Operation Operation { get; set; }

		/// <summary>Name of the waveform or sequence in ARB memory.</summary>
		public string ID { get; set; } = "";

		public DataType DataType { get; set; }
		/// <summary>
		/// Count of samples in WaveformData. At 4 bytes a sample, 1000 samples take 4000 bytes.
		/// </summary>
		public ulong NumberOfSamples { get; set; }

		/// <summary>The samples to load, 4 bytes each (16-bit I, 16-bit Q).</summary>
		public byte[] WaveformData { get; set; }

		/// <summary>The IDs of the waveforms a sequence plays, in order.</summary>
		public List<string> SequenceData { get; set; }
	}

	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
		/// <summary>
		/// Filled in through the Set methods below. The private setters leave these read-only to
		/// clients.
		/// </summary>
		public ulong BytesWrittenToArbMemory { get; private set; }
		public ulong FreeBytesInArbMemory { get; private set; }
		public string[] DeletedIDs { get; private set; }
		public string[] CurrentMemoryContent { get; private set; }
		public bool Error { get; private set; }

		public void SetBytesWrittenToArbMemory(ulong bytes)
		{
			BytesWrittenToArbMemory = bytes;
		}

		public void SetFreeBytesInArbMemory(ulong bytes)
		{
			FreeBytesInArbMemory = bytes;
		}

		public void SetDeletedIDs(string[] ids)
		{
			DeletedIDs = ids;
		}

		public void SetCurrentMemoryContent(string[] ids)
		{
			CurrentMemoryContent = ids;
		}

		public void SetError(bool error)
		{
			Error = error;
		}
	}

	/// <summary>
	/// A distinct type from the CRFSPlay delegate of the same shape, so a handler of one cannot be
	/// passed where the other is expected.
	/// </summary>
	public delegate void CompleteEventHandler(object sender, object args);

	public interface ICRFSArbMemoryConfigureEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
	}
}
