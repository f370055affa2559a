using System;

namespace HADS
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
            // HADS.UpdateType has Sort, which the ObtPhysics enum lacks. Any mapping between them
            // needs a case for it.
            get;
        }

        /// <summary>
        /// Return the updated device path
        /// </summary>
        string DevicePath
        {
            // Getter only, so callers cannot change the path through this interface.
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
        Disconnect,

        /// <summary>
        /// RearrangeAddressMap
        /// </summary>
        Sort
    }
}
