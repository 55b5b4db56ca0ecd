namespace XTRemote.Server
{
    /// <summary>
    /// Represents the function that is called when an exception was thrown on the lower communication layer.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="args">The event data.</param>
    internal delegate void ExceptionThrownEventHandler(DataClient sender, ExceptionThrownEventArgs args);
}
