/*
 * Holds what is recorded about one open database connection: its ID, when it was opened and last
 * used, and the IDs of its queries.
 */
using System;

namespace Studio.ADOServer
{
    internal class InfoConnection
    {
        internal int ID;
        internal DateTime TimeOpen;
        internal DateTime LastTimeUsed; // the last time when a SQL statement of Get-like kind was executed
        internal int[] QueryIDs;
        internal bool AzureIoTHubConnection;

        internal InfoConnection()
        {
            ID = 0;
            TimeOpen = DateTime.MinValue;
            // An empty array rather than null, so callers can read its length before any query is
            // added.
            QueryIDs = new int[0];
        }
    }

}
