using System;

namespace Agilent.SAPhysics.CapturePlayback
{
    /// <summary>A capture stored in the receiver's capture memory.</summary>
    [Serializable]
    public partial class Capture
    {
        public Guid CaptureID { get; set; }

        public string CaptureName { get; set; }

        /// <summary>Handle of the resource lock the capture was made under.</summary>
        public Guid ResourceHandle { get; set; }
    }
}
