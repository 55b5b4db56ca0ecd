namespace XTRemote.Network
{
    /// <summary>
    /// Represents the function that is called when a message has arrived from a remote unit.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Event data of the message that has arrived.</param>
    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);
}
