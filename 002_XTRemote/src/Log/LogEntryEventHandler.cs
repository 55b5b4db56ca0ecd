/*
 * Delegate for handlers that receive a log entry's event arguments, with no sender.
 */
namespace XTRemote.Log
{
    public delegate void LogentryEventHandler(LogentryEventArgs e);
}
