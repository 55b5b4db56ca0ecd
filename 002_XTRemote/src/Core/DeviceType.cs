using System;

namespace XTRemote.Core
{
    /// <summary>
    /// Specifies a type of a device.
    /// </summary>
    [Serializable]
    public enum DeviceType
    {
        /// <summary>
        /// The type of the device could not be identified.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The type of the device is XT1.
        /// </summary>
        XT1 = 1,

        /// <summary>
        /// The type of the device is XT2.
        /// </summary>
        XT2 = 2,

        /// <summary>
        /// The type of the device is XT2+.
        /// </summary>
        XT2Plus = 3,

        /// <summary>
        /// The type of the device is XT3.
        /// </summary>
        XT3 = 4,

        /// <summary>
        /// The type of the device is XT1+.
        /// </summary>
        XT1Plus = 5,

        /// <summary>
        /// The type of the device is XT4 (Server Module).
        /// </summary>
        XT4 = 6,

        /// <summary>
        /// The type of the device is XT1v2.
        /// </summary>
        XT1V2 = 7,

        /// <summary>
        /// The type of the device is XT2v2.
        /// </summary>
        XT2V2 = 8,
    }
}

namespace XTRemote.Core
{
    internal static class DeviceTypeExtension
    {
        /// <summary>
        /// True for the types whose sensors are flashed as well (see IStatistics).
        /// </summary>
        internal static bool HasSensorFirmware(this DeviceType value) => value != DeviceType.Unknown && value != DeviceType.XT2;
    }
}
