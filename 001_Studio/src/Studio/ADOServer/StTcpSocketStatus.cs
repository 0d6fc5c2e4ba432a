/*
 * Lists the results a socket connection handler can report: OK for a handled connection, one value
 * for each failure cause from authentication to packet processing and socket errors, and a
 * catch-all.
 */
using System.Net.Security;
using System.Security.Principal;
using Studio.Miscellaneous;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Studio.ADOServer
{
    public enum StTcpSocketStatus
    {
        OK,                     // the connection was handled successfully
        Unauthenticated,        // authentication failure
        ConnectionManagementError,            // not able to manage the connection
        StreamClosingError,     // not able to close the stream
        PacketProcessingError,  // not able to process packets received
        ConnectionClosing,      // at the time of the call the connection is closing
        SocketError,            // socket error
        GenericError,           // generic error
    }
}
