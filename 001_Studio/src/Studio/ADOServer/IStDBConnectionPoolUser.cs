/*
 * Declares the contract a connection pool user fulfils: one parameterless method that yields an
 * ADO.NET IDbConnection.
 */
using System.Data;
using System.Net.Security;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
    interface IStDBConnectionPoolUser
    {
        IDbConnection OpenNewConnection();
    }
}
