namespace XTRemote.Server
{
    /// <summary>
    /// Represents the function that is called when upon a new log message is available on the server side.
    /// </summary>
    /// <param name="connection">Contains the remote backend identification</param>
    /// <param name="message">The log message</param>
    public delegate void LogMessageEventHandler(Core.MAC connection, string message);
}
