/*
 * Carries a success flag and a byte array returned by request interception.
 */
namespace XTRemote.Server
{
    internal interface IInterceptionResult
    {
        bool Success { get; }

        byte[] Data { get; }
    }
}
