namespace XTRemote.Network.Udp
{
    /// <summary>
    /// Represents an enumeration of shared codes that describe an<see cref=" UdpMessage " /> function.
    /// </summary>

    public enum MessageType : byte
    {
        /// <summary>
        /// The operating system (OS) does not know this class of a message..
        /// </summary>
        Unknown = 0x00,

        /// <summary>
        /// The message contains plain text from the log, e.g. the current upload progress or version check .
        /// </summary>
        LogMessage = 0x01,

        /// <summary>
        /// The mesage code indicates an unhandled exception on the remote unit.
        /// </summary>
        Error = 0x02,

        /// <summary>
        /// The message code indicates a phone call.
        /// </summary>
        CallingSignal = 0x03,

        /// <summary>
        ///  The message code indicates the hangup of a running phone call.
        /// </summary>
        HangUpSignal = 0x04,

        /// <summary>
        ///  The message code indicates an incoming phone call has not yet been accepted by the remote devices
        /// </summary>
        Accepted = 0x05,
    }
}
