/*
 * Signals a failed authorization. The three constructors only pass a message and inner exception
 * to Exception, and the type is marked serializable.
 */
using System;

namespace Studio.Gateway
{
    [Serializable]
    internal class AuthorizationFailedException : Exception
    {
        public AuthorizationFailedException()
        {
        }

        public AuthorizationFailedException(string message) : base(message)
        {
        }

        public AuthorizationFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
