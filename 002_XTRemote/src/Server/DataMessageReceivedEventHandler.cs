using XTRemote.Core;

namespace XTRemote.Server
{
    /// <summary>
    /// Represents the function that is called when a message has been received by the data client.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="args">The event data.</param>
    internal delegate void DataMessageReceivedEventHandler(DataClient sender, DataMessageReceivedEventArgs args);
}
