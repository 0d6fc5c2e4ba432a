/*
 * Shares one open IDbConnection per connection string, comparing strings case-insensitively by
 * upper-casing them. StDBConnectionPoolItem counts users: it starts at 1, each Get adds one, and
 * Free subtracts one, closing and disposing the connection at zero and optionally forcing a GC.
 * Open and Close must be called in pairs by each user. The map is guarded by locking the Hashtable
 * itself. Open also locks a single stored string instance per key, so concurrent opens of the same
 * string run one at a time while different strings proceed.
 */
using System;
using System.Collections;
using System.Data;

using Studio.ADOServer.DB;
using Studio.ADOServer.ADO;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
	internal class StDBConnectionPoolItem
	{
		/// <summary>
		/// A value of -1 means the setting has not been read yet. It is read on the first close
		/// that reaches zero, negative values are clamped to 0, and any positive value triggers a
		/// collection. The value is shared by all items.
		/// </summary>
		static int m_GCOnClose = -1;
		private IDbConnection m_connection;
		private int m_count;

		public StDBConnectionPoolItem(IDbConnection connection)
		{
			m_connection = connection;
			m_count = 1;
		}
			
		public IDbConnection Instance
		{
			get
			{
				return m_connection;
			}
		}

		public IDbConnection Get()
		{
			m_count++;
			return m_connection;
		}

		public bool Free()
		{
			m_count--;
			// Errors from Close are swallowed, while Dispose and clearing the field always run.
			if ( m_count <= 0 && m_connection != null)
			{
				try
				{
					m_connection.Close();
				}
				catch {}
				finally
				{
					m_connection.Dispose();
					m_connection = null;
				}
				// Are we set to GC on close?
				if(m_GCOnClose < 0)
				{
					m_GCOnClose = StDBSettings.GetInt("Performance", "GCOnClose", 0);
					if (m_GCOnClose < 0) 
					{
						m_GCOnClose = 0; 
					}
				}
				if(m_GCOnClose > 0)
				{
					System.GC.Collect();
				}
			}
			return true;
		}

		public bool IsInUse()
		{
			if (m_count > 0)
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Summary description for StDBConnectionPool.
	/// </summary>
	public class StDBConnectionPool
	{
		private static Hashtable m_connectionPool = new Hashtable();
		private static ArrayList m_connectionPoolStrings = new ArrayList();

		private StDBConnectionPool()
		{
		}

		internal static IDbConnection Open(string sConnectionString, IStDBConnectionPoolUser poolUser)
		{
			string sCSUpper = null;
			IDbConnection con = null;
			// The upper-cased key lets strings such as "Server=a" and "SERVER=A" share one pooled
			// connection.
			string sCS = sConnectionString.ToUpper();

			try
			{				
				// find connectioPoolString lock, if it doesn't exist we need to create it
				// this lock allow us to find performance enhancements on the connection pool while working with
				// multiples databases this time-life will be enough for the time used in the switch clause
				// 
				try 
				{
					System.Threading.Monitor.Enter(m_connectionPoolStrings);
					// include if it doesn't exist
					if (m_connectionPoolStrings.Contains(sCS) == false)  
					{
						m_connectionPoolStrings.Add(sCS);
					}
					// get item position and store the string used for lock
					int i = m_connectionPoolStrings.IndexOf(sCS);
					// The lock uses the instance stored in the list rather than sCS. Monitor locks
					// by object identity, and equal strings can be different objects, so every
					// caller with the same key must lock this one instance.
					sCSUpper = (string)m_connectionPoolStrings[i];
				}
				catch (Exception e) 
				{
					StDB.Log(LogType.error, StResourceMgr.GetString ("Trace.Error.Access.ConnPool") + 
						' ' + e.Message);
				}
				finally
				{
					System.Threading.Monitor.Exit(m_connectionPoolStrings);
				}
				// lock the ConnectionString item to have only one instance at a time
				System.Threading.Monitor.Enter(sCSUpper);

				// find this connection in the pool
				StDBConnectionPoolItem poolItem = null;
				try 
				{
					System.Threading.Monitor.Enter(m_connectionPool);
					if (m_connectionPool.ContainsKey(sCS))
					{
						poolItem = (StDBConnectionPoolItem)m_connectionPool[sCS];
						if (poolItem != null)
						{
							con = poolItem.Get();
						}
					}
				}
				finally
				{
					System.Threading.Monitor.Exit(m_connectionPool);
				}

				// if we have a connection, check it to make sure it's still valid
				// if the connection is no longer open, open it again
				if (con != null && con.State == ConnectionState.Closed)
				{
					// A pooled connection found Closed is reopened in place, under the lock its
					// users take to open it: they all share this instance and the item counts them.
					// A failure is logged and the connection returned Closed, as OpenNewConnection
					// does.
					try
					{
						lock (con)
						{
							if (con.State == ConnectionState.Closed)
							{
								con.Open();
							}
						}
					}
					catch (Exception e)
					{
						StDB.Log(LogType.error, StResourceMgr.GetString ("Trace.Error.Create.ConnPool") + 
							' ' + e.Message);
					}
				}
				
				// if there was no pooled connection found
				// get a fresh connection add it to the pool
				if (con == null)
				{
					// The new connection is opened outside the map lock but inside the per-string
					// lock. Only one thread can reach this point for a given key at a time, so Add
					// does not meet a duplicate key from a racing open.
					con = poolUser.OpenNewConnection();
					if (con != null)
					{
						try 
						{
							System.Threading.Monitor.Enter(m_connectionPool);
							m_connectionPool.Add(sCS, new StDBConnectionPoolItem(con));
						}
						finally
						{
							System.Threading.Monitor.Exit(m_connectionPool);
						}
					}
				}
			}
			catch(Exception e)
			{
				StDB.Log(LogType.error, StResourceMgr.GetString ("Trace.Error.Create.ConnPool") + 
					' ' + e.Message);
				throw e;
			}
			finally
			{
				if (sCSUpper != null)
				{
					System.Threading.Monitor.Exit(sCSUpper);
				}
			}
			return con; 
		}

		internal static void Close(string connectionString)
		{
			try
			{
				System.Threading.Monitor.Enter(m_connectionPool);
				
				string sCS = connectionString.ToUpper();

				// The Hashtable indexer returns null for a missing key, so closing an unknown
				// string does nothing.
				StDBConnectionPoolItem poolItem  = (StDBConnectionPoolItem)m_connectionPool[sCS];
				if (poolItem != null)
				{
					poolItem.Free();
					// The entry leaves the map only after its last user has freed it.
					if (poolItem.IsInUse() == false)
					{
						m_connectionPool.Remove(sCS);
					}
				}
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				System.Threading.Monitor.Exit(m_connectionPool);
			}
		}
	}
}
