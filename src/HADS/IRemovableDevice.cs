namespace HADS
{
    /// <summary>
    /// Interface for a device that can be connected and disconnected at run time
    /// </summary>
    public interface IRemovableDevice
    {
        /// <summary>
        /// Initialize the device
        /// </summary>
        void Init();

        /// <summary>
        /// Shut the device down
        /// </summary>
        void Dismiss();

        /// <summary>
        /// Connect the given device
        /// </summary>
        /// <param name="devName">The device name to connect</param>
        string Connect(string devName);

        /// <summary>
        /// Disconnect the given device
        /// </summary>
        /// <param name="devName">The device name to disconnect</param>
        string DisConnect(string devName);
    }
}
