/*
 * Keeps every open StDBQuery in a static table keyed by a random positive integer handle, so
 * callers hold an int instead of the object. Both Create overloads build and fill the query first,
 * then pick an unused handle and store the query under a lock on the table. GetQuery and Remove
 * look handles up under the same lock, and Remove clears the query's rows and columns after
 * releasing it. GetQueryList returns a snapshot of every entry, sorted by handle.
 */
using System;
using System.Collections;

namespace Studio.ADOServer.DB
{
    /// <summary>
    /// This class collects all the queries into an array.
    /// It makes it easier to clear all the query settings.
    /// </summary>
    internal class StDBQueryManager
    {
        /// <summary>
        /// Private constructor, because the class is used only through its static members.
        /// </summary>
        private StDBQueryManager()
        {
        }

        /// <summary>
        /// Maps each int handle to its StDBQuery, and the table object itself is the lock for every
        /// read and write in this class.
        /// </summary>
        private static Hashtable m_allqueries = new Hashtable();
        /// <summary>
        /// This shared generator is only touched while the table lock is held, because Random
        /// instances are not safe for concurrent use.
        /// </summary>
        private static Random m_rnd = new Random();

        internal static int Create(StDBConnection connection, string sqlCommand, StDBParam[] pars, long maxRows)
        {
            // The query is filled before the lock is taken, so a slow database read does not block
            // other handle lookups, and if Fill throws, no handle is allocated.
            StDBQuery query = new StDBQuery(connection);
            query.Fill(sqlCommand, pars, maxRows);
            int rValue;
            System.Threading.Monitor.Enter(m_allqueries);
            try
            {
                do
                {
                    // Next(1, int.MaxValue) yields 1 through int.MaxValue - 1, so a handle is
                    // never zero or negative, and the loop draws again until the value is not
                    // already in use.
                    rValue = m_rnd.Next(1, int.MaxValue);
                } while(m_allqueries.ContainsKey(rValue));
                m_allqueries.Add(rValue, query);
            }
            finally
            {
                System.Threading.Monitor.Exit(m_allqueries);
            }
            return rValue;
        }

        internal static int Create(StDBConnection connection, string tableName, string[] tableColumns, string tableFilter, string tableOrder, StDBParam[] pars, long maxRows)
        {
            StDBQuery query = new StDBQuery(connection);
            query.Fill(tableName, tableColumns, tableFilter, tableOrder, pars,  maxRows);
            int rValue;
            System.Threading.Monitor.Enter(m_allqueries);
            try
            {
                do
                {
                    rValue = m_rnd.Next(1, int.MaxValue);
                } while(m_allqueries.ContainsKey(rValue));
                m_allqueries.Add(rValue, query);
            }
            finally
            {
                System.Threading.Monitor.Exit(m_allqueries);
            }
            return rValue;
        }

        internal static void Remove(int handle)
        {
            StDBQuery query = null;
            System.Threading.Monitor.Enter(m_allqueries);
            try
            {
                // An unknown or already removed handle is ignored rather than reported.
                if (m_allqueries.ContainsKey(handle))
                {
                    query = (StDBQuery)m_allqueries[handle];
                    m_allqueries.Remove(handle);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(m_allqueries);
            }
            // Clear runs after the lock is released, so only the table removal is serialized.
            if (query != null)
                query.Clear();
        }

        internal static StDBQuery GetQuery(int handle)
        {
            System.Threading.Monitor.Enter(m_allqueries);
            try
            {
                // Returns null for an unknown or removed handle, so callers must check before use.
                if (m_allqueries.ContainsKey(handle))
                    return (StDBQuery)m_allqueries[handle];
                return null;
            }
            finally
            {
                System.Threading.Monitor.Exit(m_allqueries);
            }
        }

        /// <summary>
        /// Returns a list of all the queries.
        /// </summary>
        internal static InfoQuery[] GetQueryList()
        {
            System.Threading.Monitor.Enter(m_allqueries);
            ArrayList handles = new ArrayList();
            // The array is sized from Count with the lock already held, so it matches the keys
            // copied below.
            InfoQuery[] rValue = new InfoQuery[m_allqueries.Count];
            try
            {
                //Copy the hash to an array so we can sort it.
                foreach(Object key in m_allqueries.Keys)
                    handles.Add((int)key);
                // Sorting the handles keeps the list order stable between calls instead of
                // following hash order.
                handles.Sort();
                int i = 0;
                foreach(int handle in handles)
                {
                    StDBQuery query = (StDBQuery)m_allqueries[handle];
                    rValue[i] = new InfoQuery();
                    rValue[i].ID = handle;
                    rValue[i].SQL = query.SQL;
                    rValue[i].QueryType = query.QueryType;
                    rValue[i].RowCount = query.RowCount;
                    // This counts only the visible columns, since Columns trims the array to the
                    // visible count when fewer columns are visible.
                    rValue[i].ColCount = query.Columns.Length;
                    rValue[i].LastActivity = query.LastActivity;
                    ++i;
                }
                return rValue;
            }
            finally
            {
                System.Threading.Monitor.Exit(m_allqueries);
            }
        }
    }
}
