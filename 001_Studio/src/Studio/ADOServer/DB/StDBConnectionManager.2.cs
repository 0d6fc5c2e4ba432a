using System;
using System.Collections;
using System.Security.Cryptography;
using System.Threading;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
	/// <summary>
	/// Summary description for StDBConnectionManager.
    /// This class manages the db connections.
	/// </summary>
	internal class StDBConnectionManager
	{
		private StDBConnectionManager()
		{
		}
		
		// Lets use hashtable with random int 
        static private Hashtable m_connections = new Hashtable();
        static private RandomNumberGenerator m_rnd = RandomNumberGenerator.Create();

		private static int NextHandle()
		{
			byte[] bytes = new byte[4];
			int value;
			do
			{
				m_rnd.GetBytes(bytes);
				value = BitConverter.ToInt32(bytes, 0) & Int32.MaxValue;
			} while (value < 1 || value == Int32.MaxValue);
			return value;
		}

		/// <summary>
		/// Creates a new database connection.
		/// Creates a connection, opens and insert into the connection list.
		/// </summary>
		/// <param name="cfg">Settings of the connection.</param>
		/// <returns>Returns the ID of the connection.</returns>
		/// <remarks>If the database doesn't reply the connection, this function will throw an exception.</remarks>
		internal static int Create(StDBConnectionConfig cfg)
		{
			// First, let's execute the garbage collector
			ExecuteGarbageCollector();

			// Create and open the connection
			int handle = -1;
			StDBConnection cnn = new StDBConnection(cfg);
			cnn.Open();

			Monitor.Enter(m_connections);
			try
			{
				do
				{
					handle = NextHandle();
					if(!m_connections.ContainsKey(handle))
					{
						try
						{
							cnn.ID = handle;
							m_connections.Add(cnn.ID, cnn);
							break;
						}
						catch(ArgumentException e)
						{
							StTracer.Trace(LogType.error, cnn.ClientID, cnn.ID, "Database - Connection openned - Failure", e.Message);
							cnn.Close();
							cnn = null;
						}
					}
				}while(m_connections.ContainsKey(handle));
			}
			finally
			{
				Monitor.Exit(m_connections);
			}
			return handle;			
		}
		/// <summary>
		/// Remove and close a database connection.
		/// </summary>
		/// <param name="handle">ID of the connection.</param>
		/// <remarks>If the connection doesn't exist it does nothing.</remarks>
		internal static void Remove(int handle)
		{
			StDBConnection cnn = null;
			Monitor.Enter(m_connections);
			try
			{
				if(m_connections.ContainsKey(handle))
				{
					cnn = (StDBConnection)m_connections[handle];
					m_connections.Remove(handle);
				}
				else cnn = null;
            }
			finally
			{
				Monitor.Exit(m_connections);
            }
			if(cnn == null) return;
				
			if (cnn.Close())
				StTracer.Trace(LogType.trace, cnn.ClientID, cnn.ID, "Database - Connection closed - Success","");
			else
				StTracer.Trace(LogType.error, cnn.ClientID, cnn.ID, "Database - Connection Closed - Failure", "");

			cnn = null;
        }
		/// <summary>
		/// Retrieves a database connection.
		/// </summary>
		/// <param name="handle">ID of the connection.</param>
		/// <returns>Returns null if it doesn't exit.</returns>
		internal static StDBConnection GetConnection(int handle)
		{
			Monitor.Enter(m_connections);
			try
			{
				if(m_connections.ContainsKey(handle))
				{
					return (StDBConnection)m_connections[handle];
				}
				else return null;
			}
			finally
			{
				Monitor.Exit(m_connections);
			}
		}
		/// <summary>
		/// Returns a list of informations about the database connections.
		/// </summary>
		/// <returns></returns>
		internal static InfoConnection[] GetConnectionList()
		{
			Monitor.Enter(m_connections);

			ArrayList arrayHandles = new ArrayList();
			ArrayList infoList = new ArrayList();
            try
			{
				// Let's take the handles from the array
				foreach(object key in m_connections.Keys)
				{
					arrayHandles.Add((int)key);
				}

				// And sort them
				arrayHandles.Sort();
				
				// Put them in another array
				foreach(object key in arrayHandles)
				{
					StDBConnection conn = (StDBConnection)m_connections[key];
					InfoConnection info = conn.GetInfo();
					
					// Add to infoList
					infoList.Add(info);
				}
			}
			finally
			{
				Monitor.Exit(m_connections);
			}
			return (InfoConnection[])infoList.ToArray(typeof(InfoConnection));
		}
		/// <summary>
		/// Executes the garbage collector in connections.
		/// </summary>
		/// <remarks>
		/// This function deletes all connections and queries that were not used for a defined time.
		/// Connections longer than X minutes
		/// Queries longer than Y minutes
		/// Both X and Y are defined in StAdoService.ini.
		/// This is necessary for apllications that call OpenConnection but not CloseConnection.
		/// In the case the application crashes without call CloseConnection this procedure 
		/// avoids that the connections and query wait forever.
		/// </remarks>
		internal static int ExecuteGarbageCollector()
		{
            System.DateTime currentTime = DateTime.Now;
            Monitor.Enter(m_GCLock);
			try
			{
				if (m_nGCEnabled < 0)
				{
					m_nGCEnabled = Math.Max(0,StDBSettings.GetInt("Performance", "GarbageCollectorConnectionEnabled", 1));
					m_nGCPeriod = Math.Max(0,StDBSettings.GetInt("Performance", "GarbageCollectorConnectionPeriod", 1));
					m_nGCMaxOpenTime = Math.Max(0,StDBSettings.GetInt("Performance", "GarbageCollectorCursorMaxOpenTime", 1));
				}
				if(m_nGCEnabled == 0 || m_dtGCLastExecution > currentTime.AddMinutes(-m_nGCPeriod))
				{
					return 0;
				}
				m_dtGCLastExecution = currentTime;
            }
			catch(Exception)
            {
            }
			finally
			{
				Monitor.Exit(m_GCLock);
            }
			currentTime = currentTime.AddMinutes(-m_nGCMaxOpenTime);
            ArrayList cnnToClose = new ArrayList();
            Monitor.Enter(m_connections);
			try
			{
				// Get list
				foreach(StDBConnection cnn in m_connections.Values)
				{
					bool bClose = true;
					InfoConnection info = cnn.GetInfo();
					if(info.LastTimeUsed > currentTime)
					{
						bClose = false;
					}
					foreach(int queryId in info.QueryIDs)
					{
						StDBQuery qry = StDBQueryManager.GetQuery(queryId);
						if(qry != null)
						{
							if(qry.LastActivity > currentTime && qry.LastActivity > DateTime.MinValue)
							{
								bClose = false;
							}
							else
							{
								StTracer.Trace(LogType.error, cnn.ClientID, cnn.ID, "Connection Garbage Collector - Removing Query", "Query ID: " + queryId.ToString("X"));
								StDBQueryManager.Remove(queryId);
							}
						}
					}
					// A command holds the lock on its database connection while it runs, so a busy connection is kept.
					object dbConn = cnn.IDbConnection;
					if(bClose && dbConn != null)
					{
						if(Monitor.TryEnter(dbConn)) Monitor.Exit(dbConn);
						else bClose = false;
					}
					if(bClose)
					{
						StTracer.Trace(LogType.error, cnn.ClientID, cnn.ID, "Connection Garbage Collector - Removing Connection", "Connection ID: " + cnn.ID.ToString("X"));
						cnnToClose.Add(cnn.ID);
					}
				}
				// Close
				foreach(int cnnId in cnnToClose)
				{
					Remove(cnnId);
				}
            }
			catch(Exception e)
			{
				StTracer.Trace(LogType.error, 0, 0, "Connection Garbage Collector - Could not execute.", "Error: " + e.Message);
			}
			finally
			{
				Monitor.Exit(m_connections);
			}
            return cnnToClose.Count;
		}
        static private string m_GCLock = "";
        static private int m_nGCEnabled = -1;
        static private int m_nGCPeriod = -1;
        static private int m_nGCMaxOpenTime = -1;
        static private System.DateTime m_dtGCLastExecution = System.DateTime.Now;
	}
}
