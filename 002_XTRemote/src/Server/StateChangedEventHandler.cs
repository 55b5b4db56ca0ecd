namespace XTRemote.Server
{
    /// <summary>
    /// Represents the function that is called when the remote endpoint state has changed.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="args">The event data.</param>
    internal delegate void StateChangedEventHandler(DataClient sender, StateChangedEventArgs args);
}
