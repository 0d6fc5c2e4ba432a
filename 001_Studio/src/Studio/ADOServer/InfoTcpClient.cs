/*
 * Plain record of one client connection for display, holding IDs, local and remote endpoint text,
 * open and last-use times, connection type and protocol status, with no behaviour of its own.
 */
using System;
using System.Net.Sockets;
using System.IO.Compression;
using System.Windows;
using Studio.ADOServer.DB;
using Studio.ADOServer.Miscellaneous;
using System.Windows.Threading;

namespace Studio.ADOServer
{
    public class InfoTcpClient
    {
        internal long ID;
        internal int DBConnection;
        internal string LocalEndPoint;
        internal string RemoteEndPoint;

        internal DateTime TimeOpen;
        internal DateTime TimeLast;
        internal StConnectionType Type;
        internal StProtocolStatus Status;
    }
}
