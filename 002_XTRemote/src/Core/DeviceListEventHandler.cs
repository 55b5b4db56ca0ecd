namespace XTRemote.Core
{
    /// <summary>
    /// Represents the function that is called when the list of found devices has changed.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event data.</param>
    internal delegate void DeviceListEventHandler(object sender, CalrinoSeeker.DeviceListEventArgs e);
}
