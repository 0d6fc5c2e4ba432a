/*
 * Exception thrown when no gateway certificate can be found for the server side of the TLS
 * handshake.
 */
using System;
using System.Runtime.Serialization;

namespace Studio.Gateway.Authentication
{
    [Serializable]
    internal class PrivateKeyException : Exception
    {
        public PrivateKeyException()
        {
        }

        public PrivateKeyException(string message) : base(message)
        {
        }

        public PrivateKeyException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected PrivateKeyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
