namespace XTRemote.Network.Udp
{
    /// <summary>
    /// Represents the function that is called when a message has arrived from an UDP remote unit.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">Event data of the message that has arrived.</param>
    public delegate void UdpMessageReceivedEventHandler(object sender, UdpMessageReceivedEventArgs e);
}
