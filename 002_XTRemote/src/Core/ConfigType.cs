using System;

namespace XTRemote.Core
{
    /// <summary>
    /// Specifies the configuration mode.
    /// </summary>
    [Serializable]
    public enum ConfigType
    {
        /// <summary>
        /// Since v1.17 this option is not available anymore. Don't use this Enum type in future code!
        /// This mode detects whether a DHCP server is available and uses it if available. Otherwise static mode will be
        /// used instead.
        /// </summary>
        DHCP = 0,

        /// <summary>
        /// Static configuration with the use of a specified sender address and a fixed network subnet. 
        /// </summary>
        Static = 1,
    }
}
