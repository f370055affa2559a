namespace Agilent.SAPhysics.ResourceLock
{
    /// <summary>Hardware resources a client can lock.</summary>
    public enum ResourcesToAcquireEnum
    {
        HadsHW,
        ListSequence,
        RFPath,
        AmplitudeSourceLock,
        CRFSource,
        Source,
        DigitizerSegmentedMemory,
        DigitizerWidebandIF
    }

    /// <summary>Asks a resource owner whether it is still there.</summary>
    public delegate void PollingEventHandler(object sender, object args);
}
