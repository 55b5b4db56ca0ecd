using System;

namespace XTRemote.Server
{
    /// <summary>
    /// Repräsentiert einen Fehler in der Authentifizeriung mit dem Server
    /// </summary>
    public sealed class AuthException : Exception
    {
        /// <summary>
        /// Only a message is carried. No inner exception is kept.
        /// </summary>
        public AuthException(string message) : base(message) { }
    }
}
