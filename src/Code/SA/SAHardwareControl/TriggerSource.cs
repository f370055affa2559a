namespace Agilent.Physics
{
	/// <summary>Trigger sources of the receiver's acquisitions.</summary>
	public enum TriggerSource
	{
		None,
		FreeRun = None,
		Immediate = None,
		ImmediateMode = None,
		RFCPB,
		SweepFrame,
		SyncTriggerControlSweep,
		HWTriggerIn,
		External1 = HWTriggerIn,
		OpSiteHWTriggerIn
	}
}
