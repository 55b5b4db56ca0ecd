using System;

namespace XTRemote.Core
{
    /// <summary>
    /// Specifies the status of an XT device.
    /// </summary>
    [Serializable]
    public enum DeviceStatus
    {
        /// <summary>
        /// The status of the device could not be identified.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The device is busy.
        /// </summary>
        Busy = 1,

        /// <summary>
        /// The device is ready at the moment.
        /// </summary>
        Ready = 2,

        /// <summary>
        /// The device returns an error and cannot be used raightly.
        /// </summary>
        Error = 3,
    }
}
