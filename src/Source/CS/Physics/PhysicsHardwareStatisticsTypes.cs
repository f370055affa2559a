using System;

namespace Agilent.SAPhysics.PhysicsHardwareStatistics
{
    /// <summary>The values SetToDefault resets the hardware statistics to.</summary>
    [Serializable]
    public partial class ResetHardwareStats
    {
    }
}
