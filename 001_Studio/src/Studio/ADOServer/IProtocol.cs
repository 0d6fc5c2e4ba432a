/*
 * Defines the per-connection protocol contract, its lifecycle states and its error codes.
 * ProcessReceived takes a buffer plus the count of valid bytes in it, while SendBuffer and
 * SendSize describe outgoing data. The status values are numbered in order from Created through
 * Closed.
 */
using System;
using System.Security.Principal;
using Studio.Gateway;
using Studio.Miscellaneous;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
    public interface IStProtocol
    {
        int DBConnection { get; }
        StConnectionType ConnectionType { get; }
        StProtocolStatus Status { get; }
        byte[] SendBuffer { get; }
        int SendSize { get; }
        void Destroy();
        bool ProcessReceived(byte[] buffer, int received);
        void Reset();
    }

    public enum StProtocolStatus
    {
        Created = 0,
        HasVersion = 1,
        Open = 2,
        HasQuery = 3,
        ClosedQuery = 4,
        ToClose = 5,
        Closed = 6
    }

    /// <summary>
    /// All codes are negative: framing and message errors run from -1 to -10, and socket, timeout
    /// and system failures run from -20 down.
    /// </summary>
    enum StErrors
    {
        ProtocolStx = -1,
        ProtocolCmd = -2,
        ProtocolSize = -3,
        ProtocolCs = -4,
        ProtocolEtx = -5,
        ProtocolDt = -6,
        ProtocolInvalidValue = -7,
        ProtocolFlagNotSupported = -8,
        ProtocolInvalidMsgCounter = -9,
        ProtocolInvalidMsgSize = -10,
        SocketIni = -20,
        TimeOut = -21,
        SystemException = -22
    }
}
