using System;
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.CRFSServiceCommand
{
	/// <summary>Service commands of the CRF source's calibration.</summary>
	public enum CRFSourceServiceCommand
	{
		/// <summary>
		/// The names of the members from NoiseMagnitude through HighBandYigScale are passed as text
		/// keys for calibration values. Renaming one changes the key sent to the source.
		/// </summary>
		GetCalFileMap,
		GetCalTableSize,
		LoadCalData,

		// Set a calibration value
		NoiseMagnitude,
		SourceMagnitude,
		YTFMagnitude,
		PretriggerMagnitude,
		NoisePhase,
		SourcePhase,
		YTFPhase,
		PretriggerPhase,
		Timebase,
		ABDelta,
		LowBandYigAmplitude,
		HighBandYigAmplitude,

		// Get a calibration value
		NoisePath,
		SourcePath,
		YTFPath,
		PretriggerPath,
		Wavelength,
		YigMarkerLead,
		RecalPretriggerWindow,
		YigLinearity,
		LowBandYigScale,
		HighBandYigScale,

		ClearOverrides,
		WriteDataToFlash,
		LoadDataFromFlash,
		TurnOnTempComp
	}

	[Serializable]
	public class CRFSServiceCommandParameters : PhysicsParameters
	{
		/// <summary>
		/// Picks the branch Execute runs, and so decides whether Parameters is read at all.
		/// </summary>
		public CRFSourceServiceCommand ServiceCommand { get; set; }

		/// <summary>The command's arguments: the value to set, the cal table number, or on/off (> 0.1).</summary>
		public double[] Parameters { get; set; }
	}

	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
		/// <summary>Cal file number to description.</summary>
		public Hashtable CalFileMap { get; private set; }

		/// <summary>
		/// The size the source reported for one cal table. It stays zero for other commands.
		/// </summary>
		public int CalTableSize { get; private set; }

		/// <summary>The calibration value a get command read.</summary>
		public double IQValue { get; private set; }

		public void SetCalFileMap(Hashtable map)
		{
			CalFileMap = map;
		}

		public void SetCalTableSize(int size)
		{
			CalTableSize = size;
		}

		public void SetIQValue(double value)
		{
			IQValue = value;
		}
	}

	public delegate void CompleteEventHandler(object sender, object args);

	public interface ICRFSServiceCommandEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
	}
}
