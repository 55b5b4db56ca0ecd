namespace XTRemote.Server
{
    /// <summary>
    /// Represents the function that is called when the protocol token state has changed.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="args">The event data.</param>
    internal delegate void TokenChangedEventHandler(DataClient sender, TokenChangedEventArgs args);
}
