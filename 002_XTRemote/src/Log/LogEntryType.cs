using System;

namespace XTRemote.Log
{
    /// <summary>
    /// Specifies the type of a log entry.
    /// </summary>
    [Serializable]
    public enum LogentryType
    {
        /// <summary>
        /// The message is a low level diagnostic message.
        /// </summary>
        Debug = 0,

        /// <summary>
        /// The message is informational text.
        /// </summary>
        Information = 1,

        /// <summary>
        /// The message is of warning class.
        /// </summary>
        Warning = 2,

        /// <summary>
        /// The message is an error description.
        /// </summary>
        Error = 3,

        /// <summary>
        /// The message describes an error the program cannot go on from.
        /// </summary>
        Fatal = 4,
    }
}
