using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.ExternalAmpCorSetup
{
	public enum ExtAmpCorRequestMode
	{
		Add,
		ModifyFreqAmpdB,
		ModifyDescription,
		Remove,
		/// <summary>Removes every table of the owner.</summary>
		Reset
	}

	[Serializable]
	public class ExternalAmpCorSetupParameters : PhysicsParameters
	{
		/// <summary>
		/// Selects the manager call made in Execute; Modify and Remove need the owner's table of ID
		/// to exist.
		/// </summary>
		public ExtAmpCorRequestMode RequestMode { get; set; }

		/// <summary>The owner of the table.</summary>
		public Guid GUID { get; set; }

		/// <summary>The table's id, by which the power requests name it.</summary>
		public string ID { get; set; }

		public string Description { get; set; }

		/// <summary>Frequencies of the table's points, in Hz.</summary>
		public double[] Frequency { get; set; }

		/// <summary>Correction at each frequency, in dB.</summary>
		public double[] Amplitude { get; set; }
	}

	/// <summary>One amplitude correction table.</summary>
	[Serializable]
	public class AmpCorInfo
	{
		public Guid Owner { get; set; }
		public string ID { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// These are copies, sorted by frequency with Amplitude kept in step; changing them leaves
		/// the stored table as it is.
		/// </summary>
		public double[] Frequency { get; set; }
		public double[] Amplitude { get; set; }
	}

	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
		/// <summary>The tables after the request.</summary>
		public AmpCorInfo[] AmpCorInfos { get; set; }
	}

	public delegate void CompleteEventHandler(object sender, object args);

	public interface IExternalAmpCorSetupEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
	}
}
