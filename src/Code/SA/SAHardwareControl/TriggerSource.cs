namespace Agilent.Physics
{
	/// <summary>Trigger sources of the receiver's acquisitions.</summary>
	public enum TriggerSource
	{
		RFCPB,
		Immediate,
		HWTriggerIn
	}
}
