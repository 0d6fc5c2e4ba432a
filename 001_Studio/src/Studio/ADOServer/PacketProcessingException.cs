/*
 * An exception with an optional message; the Serializable attribute lets it be serialized.
 */
using System;

namespace Studio.ADOServer
{
    [Serializable]
    public class PacketProcessingException : Exception
    {
        public PacketProcessingException() : base() { }
        public PacketProcessingException(string message) : base(message) { }
    }
}
