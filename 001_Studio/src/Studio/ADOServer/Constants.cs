/*
 * Defines the byte codes that tag parameter types and the exception raised when client
 * authentication fails.
 */
using System;
using System.Net.Sockets;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
    public class Constants
    {
        // Parameter Types
        public const byte TYPE_BOOL = 0;
        public const byte TYPE_INTEGER = 1;
        public const byte TYPE_REAL = 2;
        public const byte TYPE_STRING = 3;
        public const byte TYPE_CLASS = 4;
        public const byte TYPE_TIMESTAMP = 5;
        public const byte TYPE_NULL = 6;
    }

    [Serializable]
    public class AuthenticationFailedException : System.Exception
    {
        public AuthenticationFailedException() { }

        /// <summary>
        /// The given text is prefixed here, so callers pass only the reason.
        /// </summary>
        public AuthenticationFailedException(string message) : base("Authentication failed: " + message) { }
    }
}
