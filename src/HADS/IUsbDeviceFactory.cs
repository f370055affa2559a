using System.Threading;

namespace HADS
{
    /// <summary>
    /// Interface for a factory to create instance of IDevice
    /// </summary>
    public interface IUsbDeviceFactory
    {
        /// <summary>
        /// Create an instance of an IDevice for the given device name
        /// </summary>
        /// <param name="devPath">The device name to connect</param>
        /// <param name="abortHandle">Pass this to an IDevice to allow Dismiss() 
        /// to properly shut down even if the constructor is hanging on connecting to device </param>
        IRemovableDevice Create(string devPath, EventWaitHandle abortHandle);
    }
}
