namespace Agilent.Physics
{
	/// <summary>Trigger sources of the receiver's acquisitions.</summary>
	public enum TriggerSource
	{
		None,
		FreeRun = None,
		Immediate = None,
		RFCPB,
		SweepFrame,
		SyncTriggerControlSweep,
		HWTriggerIn,
		OpSiteHWTriggerIn
	}
}
