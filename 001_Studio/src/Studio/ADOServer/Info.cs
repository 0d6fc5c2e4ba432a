/*
 * Records for a remote TCP client and for an ADO connection. The client record links to its
 * database connection by ID and carries the guest identity. The connection record keeps the table,
 * result size and four separate command lists.
 */
using Studio.Gateway.Identity;
using System;
using System.Collections.Generic;

namespace Studio.ADOServer
{
    public class InfoTcpClient
    {
        internal long ID;
        /// <summary>
        /// ID of the database connection the client uses.
        /// </summary>
        internal int DBConnection;
        internal string LocalEndPoint;
        public string RemoteEndPoint;
        internal DateTime TimeOpen;
        internal DateTime TimeLast; // last time the client submitted a command
        internal Miscellaneous.StConnectionType Type;
        internal StProtocolStatus Status;
        public GuestIdentity guestID;

        public InfoTcpClient()
        {
        }
    }

    internal class InfoConnectionADO
    {
        internal int ID;
        internal string ConnectionString;
        internal string Table;
        internal int RowCount;
        internal int ColumnCount;
        /// <summary>
        /// Each kind of command is kept in its own list, apart from the queries.
        /// </summary>
        internal List<cmdInfoItem> queryCommands;
        internal List<cmdInfoItem> addRegisterCommands;
        internal List<cmdInfoItem> deleteCommands;
        internal List<cmdInfoItem> updateCommands;

        public InfoConnectionADO()
        {
        }
    }
}
