/*
 * Request and result types for playing a step list on the CRF source. The enums give the operating
 * mode, triggers, playback, waveform, RF routing and MIMO sync of the source and of each
 * TimeStepData step, and CRFSPlayParameters carries the list of steps. CRFSPlayRequest owns one
 * CRFSPlayParameters, created with it, and each of its properties reads or writes that same
 * object. Results arrive in CompleteEventArgs, which is filled through its Set methods, and
 * completion handlers are added and removed with a Guid through ICRFSPlayEventsAlgorithm.
 */
using System;
using System.Collections.Generic;
using Agilent.Physics;

namespace Agilent.SAPhysics.CRFSPlay
{
	/// <summary>How the source plays the step list. Normal and PowerSearch play the first step only.</summary>
	public enum CRFSOperatingMode
	{
		/// <summary>
		/// Members take the values 0 to 4 in declared order, and serialized parameters hold that
		/// number, so inserting a member shifts the meaning of any value already stored or sent.
		/// </summary>
		Normal,
		List,
		PowerSearch,
		Continuous,
		ARB
	}

	/// <summary>What a step waits for before it plays. The free-running names are one value.</summary>
	public enum CRFSTriggerSource
	{
		Free,
		/// <summary>
		/// FreeRun and Immediate equal Free, so ToString of the value may give any of the three
		/// names: compare values, not strings, and a switch may have only one case for them.
		/// </summary>
		FreeRun = Free,
		Immediate = Free,
		/// <summary>
		/// Takes 1, one more than the alias just before it, so the aliases leave the values of
		/// External, ExternalInbandTrig (2) and List (3) unchanged.
		/// </summary>
		External,
		ExternalInbandTrig,
		List
	}

	public enum CRFSPlaybackMode
	{
		SingleShot,
		PlayNTimes,
		Continuous,
		ContinuousSeamless,
		List
	}

	public enum CRFSWaveformType
	{
		CW,
		AsPrevious,
		RFWaveform,
		IQ
	}

	/// <summary>Modulation of a step; an unmodulated carrier is both None and CW.</summary>
	public enum CRFSModulationType
	{
		None,
		/// <summary>
		/// CW equals None, so a step set to CW and a step set to None cannot be told apart.
		/// </summary>
		CW = None
	}

	/// <summary>The source's RF port.</summary>
	public enum CRFSourceRFIO
	{
		RFOut,
		RFIO1,
		ExternalSwitchBox
	}

	/// <summary>Where a step sends its trigger out.</summary>
	public enum CRFSTriggerOutput
	{
		None,
		WdifTrigger1,
		ExternalSwitchBox
	}

	/// <summary>Which steps send the trigger out.</summary>
	public enum CRFSTriggerOutSelection
	{
		RouteSelectedStates,
		StepStarted,
		FirstStep,
		OtherSteps
	}

	/// <summary>The source's place in a multiple-module (MIMO) trigger route.</summary>
	public enum SyncConfig
	{
		None,
		Master
	}

	public enum SyncRouteGroup
	{
		None
	}

	/// <summary>One step of the source's list.</summary>
	[Serializable]
	public class TimeStepData : ICloneable
	{
		public double Amplitude { get; set; }
		public double Deviation { get; set; }
		public double Duration { get; set; }
		public double Frequency { get; set; }
		public double FrequencyOffset { get; set; }
		public string ID { get; set; }
		public int MarkerPolarity { get; set; }
		public double ModulationDepth { get; set; }
		public double ModulationRate { get; set; }
		public CRFSModulationType ModulationType { get; set; }
		public CRFSPlaybackMode PlaybackMode { get; set; }
		public int PlayCount { get; set; }
		public int PulseRouting { get; set; }
		public bool RFBlankDuringTransition { get; set; }
		public bool RFOutputOn { get; set; }
		public CRFSourceRFIO RFPath { get; set; }
		public double RMS { get; set; }
		public double RuntimeScaling { get; set; }
		public double SampleRate { get; set; }
		public CRFSTriggerSource TriggerSource { get; set; }
		public CRFSTriggerOutput TriggerOut { get; set; }
		public CRFSTriggerOutSelection TriggerOutSelection { get; set; }
		public int UserDefinedDataMarkRouting { get; set; }
		public CRFSWaveformType WaveformType { get; set; }
		public bool[] ExternalTxOutOn { get; set; }
		public double[] ExternalTxAmpCorrection { get; set; }

		/// <summary>
		/// MemberwiseClone copies each field as it is, so the clone shares the ExternalTxOutOn and
		/// ExternalTxAmpCorrection arrays with the original, and changing an element through one
		/// changes the other.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	[Serializable]
	public class CRFSPlayParameters : PhysicsParameters
	{
		public Guid ResourceHandle { get; set; }
		public CRFSOperatingMode OperatingMode { get; set; }
		public bool ALCOpenLoop { get; set; }
		public CRFSourceRFIO RFPath { get; set; }
		/// <summary>
		/// Not initialised, so the step list is null until a list is assigned here or through
		/// CRFSPlayRequest.TimeStepData.
		/// </summary>
		public List<TimeStepData> TimeStepData { get; set; }
		public TriggerSlope TriggerInSlope { get; set; }
		public TriggerOutPolarity TriggerOutPolarity { get; set; }
		public bool UseExternalSwitchBox { get; set; }
		public double OutputAtten { get; set; }
		public SyncConfig SyncRoute { get; set; }
		public int[] SyncRouteConnectedModules { get; set; }
		public SyncRouteGroup SyncRouteGroup { get; set; }
	}

	/// <summary>The client's CRFSPlay request: its parameters, reachable as PhysicsParameters.</summary>
	public class CRFSPlayRequest
	{
		/// <summary>
		/// PhysicsParameters returns this same instance, so a change made through a request
		/// property or through PhysicsParameters is seen by both. SyncRoute,
		/// SyncRouteConnectedModules and SyncRouteGroup have no request property and can be set
		/// only on PhysicsParameters.
		/// </summary>
		private readonly CRFSPlayParameters m_Parameters = new CRFSPlayParameters();

		public CRFSPlayParameters PhysicsParameters
		{
			get { return m_Parameters; }
		}

		public CRFSOperatingMode OperatingMode
		{
			get { return m_Parameters.OperatingMode; }
			set { m_Parameters.OperatingMode = value; }
		}

		public bool ALCOpenLoop
		{
			get { return m_Parameters.ALCOpenLoop; }
			set { m_Parameters.ALCOpenLoop = value; }
		}

		public Guid ResourceHandle
		{
			get { return m_Parameters.ResourceHandle; }
			set { m_Parameters.ResourceHandle = value; }
		}

		public CRFSourceRFIO RFPath
		{
			get { return m_Parameters.RFPath; }
			set { m_Parameters.RFPath = value; }
		}

		/// <summary>
		/// Stores the list reference, not a copy, so later edits to the caller's list change the
		/// request.
		/// </summary>
		public List<TimeStepData> TimeStepData
		{
			get { return m_Parameters.TimeStepData; }
			set { m_Parameters.TimeStepData = value; }
		}

		public TriggerSlope TriggerInSlope
		{
			get { return m_Parameters.TriggerInSlope; }
			set { m_Parameters.TriggerInSlope = value; }
		}

		public TriggerOutPolarity TriggerOutPolarity
		{
			get { return m_Parameters.TriggerOutPolarity; }
			set { m_Parameters.TriggerOutPolarity = value; }
		}

		public bool UseExternalSwitchBox
		{
			get { return m_Parameters.UseExternalSwitchBox; }
			set { m_Parameters.UseExternalSwitchBox = value; }
		}

		public double OutputAtten
		{
			get { return m_Parameters.OutputAtten; }
			set { m_Parameters.OutputAtten = value; }
		}
	}

	/// <summary>
	/// Each property can be set only through its Set method, which stores the argument as given, so
	/// SourceSettleTime shares the caller's array.
	/// </summary>
	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
		/// <summary>Settle time of each step in seconds.</summary>
		public float[] SourceSettleTime { get; private set; }

		public double ActualOutputAtten { get; private set; }

		public bool ExternalSwitchBoxUsed { get; private set; }

		public void SetSourceSettleTime(float[] settleTimes)
		{
			SourceSettleTime = settleTimes;
		}

		public void SetActualOutputAtten(double atten)
		{
			ActualOutputAtten = atten;
		}

		public void SetExternalSwitchBoxUsed(bool used)
		{
			ExternalSwitchBoxUsed = used;
		}
	}

	/// <summary>
	/// args is typed object, so a handler must cast it. Several namespaces here declare their own
	/// CompleteEventArgs, and the cast must name the one of this namespace.
	/// </summary>
	public delegate void CompleteEventHandler(object sender, object args);

	public interface ICRFSPlayEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
	}

	public interface ICRFSPlayAlgorithm
	{
		/// <summary>Triggers the waiting step when the handle holds the CRFSource lock.</summary>
		void SwTrigger(Guid resourceHandle);
	}
}
