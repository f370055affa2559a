using System;

namespace Agilent.ObtPhysics.HotPlug
{
    /// <summary>
    /// Interface for a settings update object
    /// </summary>
    public interface IHardwareUpdate
    { 
        /// <summary>
        /// Return the type of update
        /// </summary>
        UpdateType Type
        {
            // This UpdateType is the Agilent.ObtPhysics.HotPlug enum, not HADS.UpdateType, which
            // adds Sort. A file using both namespaces has to qualify the name.
            get;
        }

        /// <summary>
        /// Information about a hardware update
        /// </summary>
        HardwareUpdateInfo HwInfo
        {
            // Carries hardware details where the HADS interface exposes only a device path string.
            get;
        }
    }

    /// <summary>
    /// Types of hardware updates
    /// </summary>
    public enum UpdateType
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown,

        /// <summary>
        /// Connect
        /// </summary>
        Connect,

        /// <summary>
        /// Disconnect
        /// </summary>
        Disconnect
    }
}
