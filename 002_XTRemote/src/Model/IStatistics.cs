using System;

namespace XTRemote.Model
{
    /// <summary>
    /// Represents the interface to the flashing statistics.
    /// </summary>
    public interface IStatistics
    {
        /// <summary>
        /// Gets the total time.
        /// </summary>
        TimeSpan TotalTime { get; }

        /// <summary>
        /// Gets the number of flashed XT1 devices.
        /// </summary>
        int XT1DevicesFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT1 sensors.
        /// </summary>
        int XT1SensorsFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT2 devices.
        /// </summary>
        int XT2DevicesFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT1+ devices.
        /// </summary>
        int XT1PlusDevicesFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT1+ sensors.
        /// </summary>
        int XT1PlusSensorsFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT2+ devices.
        /// </summary>
        int XT2PlusDevicesFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT2+ sensors.
        /// </summary>
        int XT2PlusSensorsFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT3 devices.
        /// </summary>
        int XT3DevicesFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT3 sensors.
        /// </summary>
        int XT3SensorsFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT4 devices.
        /// </summary>
        int XT4DevicesFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT4 sensors.
        /// </summary>
        int XT4SensorsFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT1v2 devices.
        /// </summary>
        int XT1V2DevicesFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT1v2 sensors.
        /// </summary>
        int XT1V2SensorsFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT2v2 devices.
        /// </summary>
        int XT2V2DevicesFlashed { get; }

        /// <summary>
        /// Gets the number of flashed XT2v2 sensors.
        /// </summary>
        int XT2V2SensorsFlashed { get; }

        /// <summary>
        /// Gets the number of failures.
        /// </summary>
        int Failures { get; }
    }
}
