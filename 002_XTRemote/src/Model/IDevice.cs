namespace XTRemote.Model
{
    /// <summary>
    /// Represents the interface to an XT device.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Gets the MAC address of the device.
        /// </summary>
        Core.MAC MAC { get; }
    }
}
