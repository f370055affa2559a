namespace Agilent.Physics
{
	/// <summary>IF paths of the receiver, named by path and bandwidth in MHz.</summary>
	public enum IFTypes
	{
		ZIF,
		/// <summary>
		/// I_Q and IQ are other names for ZIF, with the same value.
		/// </summary>
		I_Q = ZIF,
		IQ = ZIF,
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
		/// <summary>
		/// PositiveTTL and InternalTuning share Normal's value: a switch cannot tell them apart,
		/// and ToString may return any of the three names.
		/// </summary>
		PositiveTTL = Normal,
		InternalTuning = Normal,
		Idle,
		Source
	}

	public enum PreAmpMode
	{
		Unknown,
		Auto,
		Normal
	}

	/// <summary>Shape of the receiver's channel filter.</summary>
	public enum ChannelFilterShapeEnum
	{
		NoFilter,
		USERFILTER,
		Flat,
		Gaussian,
		ChannelFilterUnknown,
		ChannelFilterGaussTop,
		ChannelFilterIQuad,
		ChannelFilterRootNyquist,
		ChannelFilterRootRaisedCosine,
		/// <summary>
		/// An alias takes its target's value, and the next member counts on from it. An alias
		/// placed anywhere but right after its target would give the following members values
		/// already in use.
		/// </summary>
		RootRaisedCosine = ChannelFilterRootRaisedCosine,
		ChannelFilterRootRaisedCosineAlpha35,
		ChannelFilterFull26MHzBandwidth,
		ChannelFilterVariable200MHzBandwidth,
		RectangularGaussian,
		Rectangular
	}

	/// <summary>Input port of the receiver.</summary>
	public enum SignalInput
	{
		Unknown,
		RF,
		Millimeter,
		RFIn,
		RFIO
	}

	/// <summary>Input of the external switch box the receiver takes its signal from.</summary>
	public enum ExternalSignalInput
	{
		InvalidEnumValue
	}

	/// <summary>Where an acquisition's data come from and how simulated data are made.</summary>
	public static class DataSource
	{
		/// <summary>Where an acquisition's data come from; Local is the receiver itself.</summary>
		public enum LocationType
		{
			Local,
			/// <summary>
			/// Every location name is Local, so all data sources resolve to the receiver.
			/// </summary>
			Real = Local,
			Memory = Local,
			Default = Local
		}

		/// <summary>How data of a simulated data source are made.</summary>
		public enum SimulationType
		{
		}
	}
}
