using System;
using System.Windows;
using Studio.ADOServer.DB;

namespace Studio.ADOServer
{
    /// <summary>
    /// A class used to show info about a query in the statistics window
    /// </summary>
    internal class InfoQuery
    {
        internal enum InfoQueryType
        {
            None = 0,
            Table = 1,
            SQL = 2
        }

        public InfoQuery()
        {}

        internal int ID;
        internal string SQL;
        internal StDBQueryType QueryType;
        internal int RowCount;
        internal int ColCount;
        internal DateTime LastActivity = DateTime.MinValue;
    }
}
