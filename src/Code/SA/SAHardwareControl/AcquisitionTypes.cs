namespace Agilent.Physics
{
	/// <summary>IF paths of the receiver, named by path and bandwidth in MHz.</summary>
	public enum IFTypes
	{
		ZIF,
		IF0_5p25,
		IF1_40p8,
		IF1_64p8,
		IF2_42p9,
		IF2_85p7,
		IF3_140,
		IFMidWide
	}

	public enum GateMethod
	{
		ADCModOnly
	}

	public enum GateType
	{
		EdgeTriggered
	}

	public enum GateHoldOffMode
	{
		Fixed
	}

	public enum AccumulationModeEnum
	{
		None,
		Sampled
	}

	/// <summary>How the LO is tuned for an acquisition.</summary>
	public enum LOMode
	{
		Fixed,
		FixedWithPhaseAdj,
		SnapToGrid,
		CoherentWithGrid
	}

	public enum PeriodTrigSyncSource
	{
		None
	}

	/// <summary>How the trigger is shared between chassis.</summary>
	public enum SyncConfig
	{
		None,
		EtherSync
	}

	/// <summary>Group of chassis that share a sync route.</summary>
	public enum SyncRouteGroup
	{
	}

	/// <summary>What the Trigger 1 output port sends.</summary>
	public enum TriggerOutType
	{
		Normal,
		Idle,
		Source
	}

	public enum PreAmpMode
	{
		Unknown
	}

	/// <summary>Input port of the receiver.</summary>
	public enum SignalInput
	{
		Unknown
	}
}

namespace Agilent.Physics
{
	public static class DataSource
	{
		/// <summary>Where an acquisition's data come from; Local is the receiver itself.</summary>
		public enum LocationType
		{
			Local,
			Default = Local
		}
	}
}
