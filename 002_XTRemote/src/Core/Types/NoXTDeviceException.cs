/*
 * Signals that no XT-Device is available. The parameterless form supplies a default message, and
 * the private serialization constructor lets the exception be restored from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace XTRemote.Core.Types
{
    [Serializable]
    public sealed class NoXTDeviceException : Exception
    {
        public NoXTDeviceException()
            : base("No XT-Device.")
        {
        }

        NoXTDeviceException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        public NoXTDeviceException(string message)
            : base(message)
        {
        }

        public NoXTDeviceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
