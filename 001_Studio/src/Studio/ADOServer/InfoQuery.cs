/*
 * Holds what is recorded about one query: its ID, SQL text, type, the size of its last result and
 * when it was last active.
 */
using System;

namespace Studio.ADOServer
{
    internal class InfoQuery
    {
        internal enum InfoQueryType
        {
            None,
            Table,
            SQL
        }

        internal int ID;
        internal string SQL;
        internal DB.StDBQueryType QueryType;
        /// <summary>
        /// MinValue marks a query that has had no activity yet.
        /// </summary>
        internal DateTime LastActivity = DateTime.MinValue;
        internal int RowCount;
        internal int ColCount;

        public InfoQuery() { }
    }
}
