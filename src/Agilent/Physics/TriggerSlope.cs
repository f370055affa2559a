namespace Agilent.Physics
{
	/// <summary>Edge of a trigger input that triggers.</summary>
	public enum TriggerSlope
	{
		Rise,
		/// <summary>
		/// Positive and NegativeSlope are other names; Falling counts on from Rise.
		/// </summary>
		Positive = Rise,
		Falling,
		NegativeSlope = Falling
	}

	/// <summary>Polarity of a trigger output.</summary>
	public enum TriggerOutPolarity
	{
		Normal,
		Positive = Normal,
		NormalHighTrueLevel = Normal
	}
}
