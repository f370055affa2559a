namespace HADS.SigGen
{
    /// <summary>Result of the source's signal generation steps.</summary>
    public enum SigGenReturnCode
    {
        /// <summary>
        /// Success is 0, so a default SigGenReturnCode reads as success.
        /// </summary>
        Success,
        NotInitiated,
        Aborted
    }

    /// <summary>What an ARB memory operation did.</summary>
    public class SigGenBaseResult
    {
        public bool Error { get; set; }
        public ulong BytesWrittenToArbMemory { get; set; }
        public ulong FreeBytesInArbMemory { get; set; }
        public string[] DeletedIDs { get; set; }
        public string[] CurrentMemoryContent { get; set; }
    }
}
