/*
 * Wraps one logical database connection: it builds a provider-specific connection string, opens
 * the connection and keeps the handles of queries opened through it. Open either asks
 * StDBConnectionPool for a shared connection, when the provider uses a single connection, or
 * creates and opens its own provider connection object. OpenQuery and CloseQuery register and
 * release handles in StDBQueryManager, and Execute runs commands through StDBCommand. Close
 * removes every query still registered and then releases or disposes the connection. GetInfo gives
 * a locked snapshot of the ID, times and query handles.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
	/// <summary>
	/// Summary description for StDBConnection.
    /// This class creates a new connection to database and manages the queries created in it.  
	/// </summary>
	internal class StDBConnection : IStDBConnectionPoolUser
	{
		/// <summary>
		/// Holds the int handles returned by StDBQueryManager for queries opened through this
		/// connection. Only these handles are accepted by CloseQuery and GetQuery.
		/// </summary>
		ArrayList m_queries = null;
		StDBConnectionConfig m_config = null;
		StDBProvider m_provider = null;
        System.DateTime m_TimeOpen = DateTime.MinValue;    // Time when the connection was openned
        /// <summary>
        /// Updated by Open, OpenQuery and Execute. The connection manager's garbage collector
        /// compares it with its age limit.
        /// </summary>
        System.DateTime m_LastTimeUsed = DateTime.MinValue;    // Time of the enlast execution
        /// <summary>
        /// Stays 0 until StDBConnectionManager assigns a handle, so log entries from the
        /// constructor or Open carry ID 0.
        /// </summary>
        int m_id = 0;
		int m_clientId = 0;
		IDbConnection m_dbConnection = null;

		internal StDBConnection(StDBConnectionConfig config)
		{
			m_queries = new ArrayList();
			m_config = config;
			m_id = 0;
			// The provider is chosen from the raw connection string, before any translation.
			m_provider = StDBProvider.GetProvider(config.ConnectionString);
		}

		~StDBConnection()
		{
			// Runs at finalization, so queries still registered are removed from StDBQueryManager
			// even if Close was never called.
			Close();
		}

		internal InfoConnection GetInfo()
		{
            InfoConnection info = new InfoConnection();

			// Locks on this object so that the ID, the times and the copied handle array describe
			// the same moment.
			Monitor.Enter(this);
			info.ID = m_id;
            info.TimeOpen = m_TimeOpen;
            info.LastTimeUsed = m_LastTimeUsed;
            try
			{
				info.QueryIDs = new int[m_queries.Count];
				int i = 0;
				foreach(object hnd in m_queries)
				{
					info.QueryIDs[i] = (int)hnd;
					i++;
				}
            }
			finally 
			{ 
				Monitor.Exit(this);
            }

			return info;
        }

		internal StDBProvider Provider { get { return m_provider; } }
		internal StDBConnectionConfig Config { get { return m_config; } }
		internal IDbConnection IDbConnection { get { return m_dbConnection; } }
		internal int ID { get { return m_id; } set { m_id = value; } }
		internal int ClientID { get { return m_clientId; } set { m_clientId = value; } }

		internal void Open()
		{

            // Does nothing to the connection if one is already held, but m_TimeOpen is still reset
            // to now at the end.
            if (m_dbConnection == null)
			{
				if(m_provider.SingleConnection)
				{
                    try
                    {
                        // A pooled connection is shared by connection string. This instance is
                        // passed as the pool user, and Close later releases it with
                        // StDBConnectionPool.Close.
                        m_dbConnection = StDBConnectionPool.Open(this.Config.ConnectionString,this);
						m_LastTimeUsed = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
				}
				else
				{
                    m_dbConnection = CreateConnectionInstance();
                    // The connection string includes User ID and Password, taken from the config.
                    m_dbConnection.ConnectionString = TranslatedConnectionString(true);

                    if(m_dbConnection.State == System.Data.ConnectionState.Closed || m_dbConnection.State == System.Data.ConnectionState.Broken)
                    {
                        try
                        {
                            m_dbConnection.Open();
							m_LastTimeUsed = DateTime.Now;
                         
							this.LogConnectionString(LogType.information, "Database Open Connection", "Success", m_dbConnection.ConnectionString);

						}
                        catch (Exception ex)
                        { 
                            this.LogConnectionString(LogType.error, "Could not open connection.", ex.ToString(),m_dbConnection.ConnectionString); 
                            throw;
                        }
                    }
				}
            }
			m_TimeOpen = DateTime.Now;
		}

        /// <summary>
        /// Registers a new query with StDBQueryManager and keeps its handle. A second open query is
        /// still accepted, but it logs a warning with the count and SQL.
        /// </summary>
        internal int OpenQuery(string sqlCommand, StDBParam[] pars, long maxRows)
		{
			int handle = 0;
			handle = StDBQueryManager.Create(this, sqlCommand, pars, maxRows);
			m_LastTimeUsed = DateTime.Now;
			m_queries.Add(handle);
			if(m_queries.Count > 1)
			{
                Log(LogType.warning, "Unexpected query.", m_queries.Count.ToString() + " queries opened in connection. (" + sqlCommand + ")"); 
            }
			return handle;
		}
		internal int OpenQuery(string tableName, string[] tableColumns, string tableFilter, string tableOrder, StDBParam[] pars, long maxRows)
		{
			int handle = 0;
			handle = StDBQueryManager.Create(this, tableName, tableColumns, tableFilter, tableOrder, pars, maxRows);
			m_LastTimeUsed = DateTime.Now;
            m_queries.Add(handle);
			if(m_queries.Count > 1)
			{
                Log(LogType.warning, "Unexpected query.", m_queries.Count.ToString() + " queries opened in connection. Table: " + tableName + ", Filter:" + tableFilter); 
            }
			return handle;
		}
		/// <summary>
		/// A handle that does not belong to this connection is only logged; StDBQueryManager is
		/// left untouched.
		/// </summary>
		internal void CloseQuery(int queryHandle)
		{
			if(m_queries.Contains(queryHandle))
			{
				m_queries.Remove(queryHandle);
				StDBQueryManager.Remove(queryHandle);
			}
			else
			{
				Log(LogType.warning, "Close query failed", "Invalid ID: " + queryHandle.ToString());
			}
		}
		internal bool HasQuery(int queryHandle)
		{
			return m_queries.Contains(queryHandle);
		}
		internal StDBQuery GetQuery(int queryHandle)
		{
			if(m_queries.Contains(queryHandle))
			{
				return StDBQueryManager.GetQuery(queryHandle);
			}
			return null;
        }

		internal int Execute(string sqlCommand, StDBParam[] pars)
		{
			// A new StDBCommand is built for every call, so its cached parameter constructor lasts
			// only for this one execution.
			StDBCommand sqlCmd = new StDBCommand(this, sqlCommand, pars);
			m_LastTimeUsed = DateTime.Now;
			return sqlCmd.Execute();
		}

		/// <summary>
		/// Returns false when there was no provider connection to close. Otherwise it returns true
		/// unless closing the connection threw an error. Queries are removed from StDBQueryManager
		/// first in either case.
		/// </summary>
		internal bool Close()
		{
			// Close all queries
			foreach(int handle in m_queries)
			{
				StDBQueryManager.Remove(handle);
			}
			m_queries.Clear();

			m_TimeOpen = DateTime.MinValue; // connection closed.
			if (m_dbConnection == null)
				return false;

            bool closedWithErrors = false;
			if(m_provider.SingleConnection)
			{
				// A pooled connection is released by connection string rather than closed here,
				// because other users of the pool may share it.
				StDBConnectionPool.Close(Config.ConnectionString);
			}
			else
			{
				try
				{
					if(m_dbConnection.State == System.Data.ConnectionState.Open)
					{
						m_dbConnection.Close();
					}
				}
				catch
				{
                    closedWithErrors = true;
				}
				finally
				{
					// Dispose runs even when Close threw, and m_dbConnection is then cleared so a
					// later Open creates a new connection.
					m_dbConnection.Dispose();
				}
			}
			m_dbConnection = null;
            return !closedWithErrors;
		}
		internal void Log(LogType type, string message, string detail)
		{
			Logger.Log(type, m_clientId, m_id, message, detail);
		}
        internal void LogConnectionString(LogType type, string message, string detail, string connection_string)
        {
            Logger.LogConnectionString(type, m_clientId, m_id, message, detail,connection_string);
        }
		/// <summary>
		/// Loads the provider assembly by partial name. If it cannot be found, the result is null,
		/// which CreateConnectionInstance turns into an StDBException.
		/// </summary>
		static private Assembly LoadAssembly(string assembly)
		{
			// Use this instead of assembly.Load().GetType().InvokeMember()
			// to avoid the hosting security manager. 
			return Assembly.LoadWithPartialName(assembly);
		}
		/// <summary>
		/// OleDb gets the configured string unchanged. For every other provider, items containing
		/// "PROVIDER=" are dropped and provider-specific items are dropped or renamed. The kept
		/// items are rejoined with ';', and User ID and Password are appended if asked for. For
		/// example, SqlClient with "Provider=X;Data Source=srv;Initial Catalog=db" gives "Data
		/// Source=srv;Initial Catalog=db".
		/// </summary>
		internal string TranslatedConnectionString(bool bIncludeUser)
		{
			string conStr = "";
            StDBProvider provider = this.Provider;
            StDBConnectionConfig config = this.Config;
			if(provider.ConnectionClass == "System.Data.OleDb.OleDbConnection")
			{
				conStr = config.ConnectionString;
			}
			else
			{
				// Unnecessary properties must be removed
				string[] cons = config.ConnectionString.Split(';');
				for(int i = 0; i < cons.Length; i++)
				{
					// The test uses IndexOf on the uppercased item, so any item containing
					// "PROVIDER=" anywhere in it is dropped.
					if(cons[i].ToUpper().IndexOf("PROVIDER=") >= 0)
					{
						continue;
					}
                    else
                    {
                        if (provider.Name.CompareTo("MYSQLPROV") == 0)
                        {
                            string item = cons[i].ToUpper();
                            // These properties in .Net version 1 for MySql are not accepted
							if (item.IndexOf("EXTENDED PROPERTIES=") >= 0 || item.IndexOf("INTEGRATED SECURITY=") >= 0)
							{
								continue;
							}
                        }

						// For SqlClient, any "Use Encryption for Data" item is replaced wholesale
						// by Encrypt=true. "Trust Server Certificate" is renamed, and Server SPN
						// items and an item that is exactly "Connect Time" are dropped.
						// "DataTypeCompatibility=80" becomes a Type System Version setting.
						if (this.Provider.ConnectionClass.Equals("System.Data.SqlClient.SqlConnection"))
						{
							string item = cons[i].ToUpper().Trim();
							
							if (item.IndexOf("USE ENCRYPTION FOR DATA") >= 0)
							{
								cons[i] = "Encrypt=true";
								
							}
							if (item.IndexOf("TRUST SERVER CERTIFICATE") >= 0)
							{
								cons[i] = Regex.Replace(cons[i], "TRUST SERVER CERTIFICATE", "TrustServerCertificate", RegexOptions.IgnoreCase);
							}
							if (item.IndexOf("SERVER SPN") >= 0 || item.Equals("CONNECT TIME"))
							{
								continue;
							}
							if(item.Equals("DATATYPECOMPATIBILITY=80"))
							{
								cons[i]="Type System Version=SQL Server 2005";
							}
						}
					}
					if(conStr.Length > 0) conStr += ";";
					conStr += cons[i];
				}
			}

			// The renames are case-sensitive string replacements. For MySQL, the order matters:
			// "Data Source" first becomes "Database", and only then does "Location" become "Data
			// Source". Doing them the other way round would turn Location into Database.
			if(provider.ConnectionClass == "System.Data.Odbc.OdbcConnection")
			{
				// Must change the "Data Source=" to "DSN="
				conStr = conStr.Replace("Data Source","DSN").Trim(new char[]{' '});
			}
            else if (provider.Name.CompareTo("MYSQLPROV") == 0)
            {
                // MySql requires that the ConnectionString contains
                // the property Database instead of Data Source
				conStr = conStr.Replace("Data Source","Database").Trim(new char[]{' '});
				// and
				// uses Data Source instead of Location 
				conStr = conStr.Replace("Location","Data Source").Trim(new char[]{' '});
            }
			// AppendKeyValuePair quotes values by the connection-string rules, using ODBC rules
			// for ODBC. For example, a password of a;b is written as Password="a;b", so the ';'
			// does not split the item.
			if(bIncludeUser)
			{
				// quoted by the provider's connection string rules where needed
				bool odbcRules = (provider.ConnectionClass == "System.Data.Odbc.OdbcConnection");
				if(config.User.Length > 0)
				{
					System.Text.StringBuilder userPart = new System.Text.StringBuilder();
					System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(userPart, "User ID", config.User, odbcRules);
					conStr = conStr + "; " + userPart;
				}
				if(config.Password.Length > 0)
				{
					System.Text.StringBuilder passwordPart = new System.Text.StringBuilder();
					System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(passwordPart, "Password", config.Password, odbcRules);
					conStr = conStr + "; " + passwordPart;
				}
			}
			
			return conStr;
		}
		/// <summary>
		/// Loads the provider assembly and creates the connection class by name. Every failure,
		/// including a null instance, becomes an StDBException that names the assembly or class.
		/// </summary>
		internal IDbConnection CreateConnectionInstance()
		{
			IDbConnection retConn = null;
			if(m_provider == null)
				throw new StDBException(m_id,"",StResourceMgr.GetString("Connection.Could.Not.Be.Created")+" "+StResourceMgr.GetString("Unknown.Provider")); 
			
			try
			{
				Assembly assemblyLib = LoadAssembly(m_provider.Assembly);
				if(assemblyLib == null)
					throw new StDBException(m_id,"",StResourceMgr.GetString("Connection.Could.Not.Be.Created")+" "+StResourceMgr.GetString("Assembly.Could.Not.Be.Loaded")+" [" + m_provider.Assembly + "] "); 
				
				retConn = (IDbConnection)assemblyLib.CreateInstance(m_provider.ConnectionClass);
			}
			catch(Exception e)
			{
				throw new StDBException(m_id,"",StResourceMgr.GetString("Connection.Could.Not.Be.Created")+" "+StResourceMgr.GetString("Error.Create.Connection.Class") + " [" + m_provider.ConnectionClass + "] ",e); 
			}
			if(retConn == null)
				throw new StDBException(m_id,"",StResourceMgr.GetString("Connection.Could.Not.Be.Created")+" "+StResourceMgr.GetString("Error.Create.Connection.Class") + " [" + m_provider.ConnectionClass + "] "); 
			
			return retConn;
		}
		/// <summary>
		/// Creates, configures and opens a new, unshared connection on each call, and the caller
		/// owns it. On failure, the open error is logged, a Close is attempted with its own errors
		/// ignored, and the original exception is rethrown.
		/// </summary>
		public IDbConnection OpenNewConnection()
		{
			IDbConnection conn = CreateConnectionInstance();
			conn.ConnectionString = TranslatedConnectionString(true);
            try 
            {
                conn.Open();
				this.LogConnectionString(LogType.trace, "Open Database Connection", "Success",conn.ConnectionString); 
            }
            catch (Exception ex) 
            {
				this.LogConnectionString(LogType.error, "Could not open connection.", ex.ToString(),conn.ConnectionString); 
				try
				{
					conn.Close();
				}
				catch
				{
					// Don't care...
				}
				throw;
            }
			return conn;
		}
	}
}
