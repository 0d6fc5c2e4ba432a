/*
 * Keeps every open database connection in a static table keyed by a random positive handle, so
 * remote clients refer to connections only by that number. Create opens a connection and then
 * registers it, Remove unregisters and closes it, and GetConnection and GetConnectionList read the
 * table; all of them hold the monitor on the table itself. A one-minute timer drives
 * ExecuteGarbageCollector. It reads its settings once, runs no more often than the configured
 * period, and drops queries and connections idle longer than the configured age. It removes
 * connections only after its scan has released the lock.
 */
using System;
using System.Collections;
using System.Threading;

using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
	/// <summary>
	/// Summary description for StDBConnectionManager.
	/// </summary>
	internal class StDBConnectionManager
	{
		/// <summary>
		/// Maps each handle to its StDBConnection and is shared by all threads. Every access goes
		/// through Monitor on this object, because enumerating a Hashtable while another thread
		/// writes to it is not supported.
		/// </summary>
		private static Hashtable m_connections = new Hashtable();
		/// <summary>
		/// Random is not safe for concurrent use; Create only calls it while holding the lock on
		/// m_connections.
		/// </summary>
		private static Random m_rnd = new Random();
        // GC settings
        private static int m_nGCEnabled = -1;
        private static int m_nGCPeriod = -1;
        private static int m_nGCMaxOpenTime = -1;
        /// <summary>
        /// Starting at type initialization means the first collection happens no sooner than one
        /// period after the class is first used.
        /// </summary>
        private static DateTime m_dtGCLastExecution = DateTime.Now;
        private static string m_GCLock = "";

        /// <summary>
        /// Fires on a thread-pool thread one minute after the type is initialized and every minute
        /// after that; the configured period limits how often collection actually runs. Exceptions
        /// are traced here so they do not escape the timer callback.
        /// </summary>
        private static readonly Timer m_gcTimer = new( _ =>
        {
            try 
            {
                StDBConnectionManager.ExecuteGarbageCollector();
            }
            catch (Exception GCException) 
            {
                StTracer.Trace(LogType.error, 0, 0, "Connection Garbage Collector failed.", "Error: " + GCException.Message);
            }},
            null,
            TimeSpan.FromMinutes(1), // first call
            TimeSpan.FromMinutes(1) // subsequent calls
        ); // This is called on a separate thread

		private StDBConnectionManager(){}

		/// <summary>
		/// Returns a handle between 1 and int.MaxValue - 1, because Random.Next excludes its upper
		/// bound, so 0 and negative values never name a connection.
		/// </summary>
		internal static int Create( StDBConnectionConfig cfg )
		{
			// create connection
			int connId = -1;
			StDBConnection conn = new(cfg);
			// Opening happens before the lock is taken, so a slow connect does not hold up other
			// threads.
			conn.Open();

            Monitor.Enter(m_connections);
            try {
                // Keeps drawing random handles until it finds one not already in the table.
                do {
                    connId = m_rnd.Next( 1, int.MaxValue );
                    if( false == m_connections.ContainsKey(connId) )
                    {
                        // add it to ConnectionList
                        try       
                        {
                            conn.ID = connId; // set ID after open because we need to get ClientID
                            m_connections.Add(conn.ID, conn);
                            break;
                        }        
                        catch (ArgumentException e )
                        {
                            StTracer.Trace( LogType.error, conn.ClientID, conn.ID, "Database - Connection openned - Failure", e.Message);
                            conn.Close();
                            conn = null;
                        }
                    }
                } while( m_connections.ContainsKey(connId) );
			} finally {
                Monitor.Exit(m_connections);
            }
			return connId;
		}

		/// <summary>
		/// An unknown handle is ignored, so removing the same handle twice does nothing the second
		/// time. The entry is taken out under the lock but closed after the lock is released, so
		/// other threads are not blocked while the connection closes.
		/// </summary>
		internal static void Remove( int handle )
		{
			StDBConnection conn = null;

            Monitor.Enter(m_connections);
            try {
                if( false == m_connections.ContainsKey(handle) )
                {
                    return;
                }

                conn = (StDBConnection)m_connections[handle];
                m_connections.Remove(handle);
            } finally {
                Monitor.Exit(m_connections);
            }
			if (conn == null) return;
			conn.Close();
			conn = null;
		}

		/// <summary>
		/// Returns null for an unknown handle instead of throwing. The caller uses the returned
		/// connection outside the lock.
		/// </summary>
		internal static StDBConnection GetConnection( int handle )
		{
            Monitor.Enter(m_connections);
            try {
                return (m_connections.ContainsKey(handle)) ? (StDBConnection)m_connections[handle] : null;
            }
            finally { Monitor.Exit(m_connections); } 
		}

		/// <summary>
		/// Copies and sorts the keys so the snapshot lists connections in ascending handle order:
		/// for example, handles 900, 17 and 42 come back as 17, 42, 900. Each info object is built
		/// while the lock is held.
		/// </summary>
		internal static InfoConnection[] GetConnectionList()
		{
            Monitor.Enter(m_connections);
			ArrayList keys = new ArrayList();
			ArrayList data = new ArrayList();

            try {
                foreach( object key in m_connections.Keys )
                {
                    keys.Add( (int)key );
                }
                keys.Sort();
                foreach( int key in keys )
                {
                    StDBConnection conn = (StDBConnection)m_connections[key];
                    InfoConnection info = conn.GetInfo();
                    data.Add( info );
                }
            } finally {
                Monitor.Exit(m_connections);
            }

            return (InfoConnection[])data.ToArray( typeof(InfoConnection));
		}

        /// <summary>
        /// Returns how many connections were chosen for removal. It returns 0 when collection is
        /// disabled or the last run was fewer than m_nGCPeriod minutes ago. A connection is removed
        /// only if it was last used at or before now minus m_nGCMaxOpenTime minutes, none of its
        /// queries had later activity, and it is not executing.
        /// </summary>
        internal static int ExecuteGarbageCollector()
        {
            DateTime next = DateTime.Now;
            
            // read settings once
            Monitor.Enter(m_GCLock); // we need to lock m_* variables
            try
            {
                // Settings are read only on the first call. After that the sentinel is gone, so
                // later setting changes are not picked up.
                if( m_nGCEnabled < 0 ) {
                    // read settings
                    m_nGCEnabled = Math.Max(0, StDBSettings.GetInt( "Performance", "GarbageCollectorConnectionEnabled", 1));
                    m_nGCPeriod = Math.Max(0, StDBSettings.GetInt( "Performance", "GarbageCollectorConnectionPeriod", 1));
                    m_nGCMaxOpenTime = Math.Max(0, StDBSettings.GetInt( "Performance", "GarbageCollectorCursorMaxOpenTime", 1));
                }

                // A setting of 0 disables collection; negative values were already clamped to 0
                // above.
                if( 0 == m_nGCEnabled )
                    return 0;
                
                // execute only with required frequency
                if( m_dtGCLastExecution > next.AddMinutes(-m_nGCPeriod) )
                    return 0;
                
                // Recorded before the scan, so a run that fails still counts toward the period.
                m_dtGCLastExecution = next;
            }
            catch(Exception)
            {
            }
            finally
            {
                Monitor.Exit(m_GCLock);
            }

            // From here on, next is the idle cutoff. With max open time 30 and now 10:00, anything
            // last active at or before 9:30 counts as stale.
            next = next.AddMinutes(-m_nGCMaxOpenTime);
            ArrayList toDelete = new ArrayList();

            Monitor.Enter(m_connections);
            try
            {
                foreach( StDBConnection conn in m_connections.Values )
                {
                    bool bDeleteConn = true;

                    // identify connections that can be deleted
                    InfoConnection info = conn.GetInfo();
                    // Recent use of the connection keeps it alive, but its stale queries below are
                    // still removed.
                    if( info.LastTimeUsed > next ) {
                        bDeleteConn = false;
                    }
                    foreach( int queryId in info.QueryIDs )
                    {
                        StDBQuery query = StDBQueryManager.GetQuery(queryId);
                        if( query != null )
                        {
                             // A query with activity after the cutoff keeps its connection. A
                             // query that was never active (MinValue) or has been idle past the
                             // cutoff is removed, even when its connection survives.
                             if( query.LastActivity > next && query.LastActivity > DateTime.MinValue ) {
                                bDeleteConn = false;
                            } else {
                                StTracer.Trace( LogType.error, conn.ClientID, conn.ID, "Connection Garbage Collector - Removing Query", "Query ID: " + queryId.ToString("X"));
                                StDBQueryManager.Remove(queryId);
                            }
                        }
                    }
                    
                    if( bDeleteConn && conn.IsExecuting )
                    {
                        // this connection is not opened (lastTimeUsed is not updated) but it executes a query on-the-fly and should not be removed
                        StTracer.Trace( LogType.trace, conn.ClientID, conn.ID, "Connection Garbage Collector - Skipping active connection");
                        bDeleteConn = false;
                    }

                    if( bDeleteConn ) {
                        StTracer.Trace( LogType.error, conn.ClientID, conn.ID, "Connection Garbage Collector - Removing Connection", "Connection ID: " + conn.ID.ToString("X") );
                        toDelete.Add( conn.ID );
                    }
                }
            }
            catch ( Exception e )
            {
                StTracer.Trace( LogType.error, 0, 0, "Connection Garbage Collector - Could not execute.", "Error: " + e.Message);
            }
            finally
            {
                Monitor.Exit( m_connections );
            }

            // IDs are removed only after the enumeration has ended, because changing the Hashtable
            // while enumerating its Values would make the enumerator throw.
            try
            {
                foreach( int toDeleteId in toDelete )
                {
                    // StDBConnectionManager.Remove() locks on m_connections
                    Remove(toDeleteId);
                }
            }
            catch ( Exception e )
            {
                StTracer.Trace( LogType.error, 0, 0, "Connection Garbage Collector - Could not remove connection.", "Error: " + e.Message);
            }
            return toDelete.Count;
        }
    }
}
