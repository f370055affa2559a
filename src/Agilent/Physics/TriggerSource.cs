namespace Agilent.Physics
{
	/// <summary>Trigger sources of the receiver's acquisitions.</summary>
	public enum TriggerSource
	{
		/// <summary>
		/// FreeRun, Immediate, ImmediateMode and SPAR_Immediate all equal None (0).
		/// </summary>
		None,
		FreeRun = None,
		Immediate = None,
		ImmediateMode = None,
		SPAR_Immediate = None,
		RFCPB,
		SweepFrame,
		SyncTriggerControlSweep,
		HWTriggerIn,
		/// <summary>
		/// External1 equals HWTriggerIn (4), so OpSiteHWTriggerIn is 5.
		/// </summary>
		External1 = HWTriggerIn,
		OpSiteHWTriggerIn,
		SPAR_RearPanel,
		SPAR_VideoTrigger,
		SPAR_Line,
		SPAR_IF,
		SPAR_IFHW,
		SPAR_Timer,
		SPAR_Periodic,
		SPAR_RFGATE1,
		SPAR_RFGATE2,
		SPAR_RFGATE3,
		SPAR_RFGATE4,
		SPAR_AGATE1,
		SPAR_AGATE2,
		SPAR_AGATE3,
		SPAR_AGATE4,
		SPAR_Any,
		SPAR_NV
	}
}
