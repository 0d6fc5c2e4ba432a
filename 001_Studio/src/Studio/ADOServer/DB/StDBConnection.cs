/*
 * Holds one client's logical database connection: its configuration, the provider chosen from the
 * connection string, the underlying IDbConnection and the IDs of the queries opened through it.
 * For providers marked SingleConnection, Open takes a shared connection from StDBConnectionPool;
 * otherwise it creates a dedicated provider connection by reflection, test-opens it and closes it
 * again, and StDBCommand reopens it for each command. A connection string starting with
 * "AZUREIOTHUB:" gets no provider, and Open and Close only log or clear. Close drops the queries,
 * then releases the pooled connection or disposes the dedicated one, or passes a still-open one to
 * a background thread. A timed task watches that thread, warns about it and finally aborts it. A
 * counter kept by StDBCommand backs IsExecuting.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Data.Odbc;
using System.Threading;
using System.Threading.Tasks;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{

	/// <summary>
	/// Class to manage a connection to a database.
	/// </summary>
	internal class StDBConnection : IStDBConnectionPoolUser
	{
		/// <summary>
		/// IDs returned by StDBQueryManager for queries opened here; normally at most one, and a
		/// second triggers a warning.
		/// </summary>
		private ArrayList m_queries = null;
		private StDBConnectionConfig m_config = null;
		private StDBProvider m_provider = null;
		private int m_id = 0;
		private int m_clientId = 0;
		/// <summary>
		/// DateTime.MinValue means not open; Open sets it and Close resets it.
		/// </summary>
		private DateTime m_TimeOpen = DateTime.MinValue;
		/// <summary>
		/// Refreshed by Open, OpenQuery, Execute and each command start and completion.
		/// </summary>
		private DateTime m_LastTimeUsed = DateTime.MinValue;
		private IDbConnection m_dbConnection = null;
		private bool m_bAzureIoTHubConnection = false;

		// (USADEV-39116b-1689) Declared here near other instance fields (originally defined mid-file below)
		internal TimeSpan WatchdogWarningDelay = TimeSpan.FromSeconds(30);
		/// <summary>
		/// Both delays are instance fields read by the watchdog task when it runs, so changing them
		/// affects closes that start later.
		/// </summary>
		internal TimeSpan WatchdogAbortDelay = TimeSpan.FromSeconds(270); // 30s + 270s = 300s (5 min)

		//(USADEV-39116b-1654) Class-counter for close threads still running (for monitoring)
		private static int s_activeCloseThreads = 0;

		/// <summary>
		/// Returns true when any command is currently executing on this connection.
		/// </summary>
		internal bool IsExecuting
		{
			// CompareExchange(ref x, 0, 0) is an atomic read: it writes 0 only when the value is
			// already 0, so it never changes the counter.
			get { return System.Threading.Interlocked.CompareExchange(ref m_activeCommands, 0, 0) > 0; }
		}

		/// <summary>
		/// Called when a command starts executing on this connection.
		/// </summary>
		internal void OnCommandStarting()
		{
			// StDBCommand calls this before taking the connection lock and calls
			// OnCommandCompleted in its finally block, so every start is paired with one
			// completion.
			System.Threading.Interlocked.Increment(ref m_activeCommands);
			m_LastTimeUsed = DateTime.Now;
		}

		/// <summary>
		/// Called when a command completes on this connection.
		/// </summary>
		internal void OnCommandCompleted()
		{
			System.Threading.Interlocked.Decrement(ref m_activeCommands);
			m_LastTimeUsed = DateTime.Now;
		}
		private int m_activeCommands = 0;

		/// <summary>
		/// Constructor.
		/// </summary>
		internal StDBConnection(StDBConnectionConfig config)
		{
			m_queries = new ArrayList();

			m_config = config;
			// 0 means no ID has been assigned yet; the ID property sets it.
			m_id = 0; // Start disconnected

			// The prefix match is case-sensitive, so only the exact "AZUREIOTHUB:" prefix skips
			// provider lookup; a null provider from the other branch makes
			// CreateConnectionInstance throw "Unknown.Provider".
			if(config.ConnectionString.StartsWith("AZUREIOTHUB:"))
			{
				/// AzureIoTHub communication 
				m_provider = null;
				m_bAzureIoTHubConnection = true;
			}
			else
			{
				m_provider = StDBProvider.GetProvider(config.ConnectionString);
				m_bAzureIoTHubConnection = false;
			}

		}

		/// <summary>
		/// Destructor
		/// </summary>
		~StDBConnection()
		{
			// If the object is collected without an explicit Close, the finalizer still removes
			// its queries and releases or closes its connection.
			Close();
		}

		/// <summary>
		/// Gets information about this connection.
		/// </summary>
		/// <returns></returns>
		internal InfoConnection GetInfo()
		{
			InfoConnection infoConn = new InfoConnection();
            // Copies the fields and query IDs into a new InfoConnection while holding the lock on
            // this instance.
            Monitor.Enter(this);
			
			try
			{
				infoConn.AzureIoTHubConnection=m_bAzureIoTHubConnection;
				infoConn.ID = m_id;
				infoConn.TimeOpen = m_TimeOpen;
				infoConn.LastTimeUsed = m_LastTimeUsed;
				infoConn.QueryIDs = new int[m_queries.Count];
				int i = 0;
				foreach(int queryId in m_queries)
				{
					infoConn.QueryIDs[i] = queryId;
					i++;
				}
			}
			finally
			{
				Monitor.Exit(this);
			}

			return infoConn;
		}
		
		/// <summary>
		/// Gets the database provider.
		/// </summary>
		internal StDBProvider Provider
		{
			get
			{
				return m_provider;
			}
		}

		/// <summary>
		/// Gets connection configuration.
		/// </summary>
		internal StDBConnectionConfig Config
		{
			get
			{
				return m_config;
			}
		}

		/// <summary>
		/// Gets the IDbConnection object
		/// </summary>
		internal IDbConnection IDbConnection
		{
			get
			{
				return m_dbConnection;
			}
		}

		/// <summary>
		/// Gets or sets the connection identifier.
		/// </summary>
		internal int ID
		{
			get
			{
				return m_id;
			}
			set
			{
				m_id = value;
			}
		}

		/// <summary>
		/// Gets or sets the client identifier.
		/// </summary>
		internal int ClientID
		{
			get
			{
				return m_clientId;
			}
			set
			{
				m_clientId = value;
			}
		}

		/// <summary>
		/// Opens a connection to the database server.
		/// </summary>
		internal void Open()
		{
			// Nothing is opened, m_dbConnection stays null, and because of the early return
			// m_TimeOpen is not set.
			if (m_bAzureIoTHubConnection)
			{
				LogConnectionString(LogType.information, "AzureIoTHub connection open", "Success", "");
				return;
			}
			if (m_dbConnection == null)
			{
				// The pooled connection is opened with the raw Config.ConnectionString, and Close
				// releases it with the same string; an empty string leaves m_dbConnection null.
				if (m_provider.SingleConnection)
				{
					try
					{
						if (Config.ConnectionString.Length>0)
						{
							m_dbConnection = StDBConnectionPool.Open(Config.ConnectionString, this);
						}
						m_LastTimeUsed = DateTime.Now;
					}
					catch(System.Exception e)
					{
						throw e;
					}
				}
				else
				{
					// A dedicated connection is created by reflection and given the translated
					// string, including user and password.
					m_dbConnection = CreateConnectionInstance();
					m_dbConnection.ConnectionString = TranslatedConnectionString(true);
					
					// A new instance is normally Closed, so this opens once as a connectivity
					// check and closes again in finally. An open failure is only logged, so Open
					// still returns, and the failure shows up when StDBCommand next opens the
					// connection.
					if (m_dbConnection.State == ConnectionState.Closed || m_dbConnection.State == ConnectionState.Broken)
					{
						try
						{
							if (m_dbConnection.ConnectionString.Length>0)
							{
								m_dbConnection.Open();
								m_LastTimeUsed = DateTime.Now;
								LogConnectionString(LogType.information, "Database Open Connection", "Success", m_dbConnection.ConnectionString);
							}
						}
						catch(System.Exception e)
						{
							LogConnectionString(LogType.error, "Could not open connection.", e.ToString(), m_dbConnection.ConnectionString);
						}
						finally
						{
							try
							{
								m_dbConnection.Close();
							}
							catch(System.Exception e)
							{
								LogConnectionString(LogType.error, "Could not close connection.", e.ToString(), m_dbConnection.ConnectionString);
							}
						}

					}
				}
			}
			// Set on every non-IoT path, even when the test open failed or the connection string
			// was empty.
			m_TimeOpen = DateTime.Now;
		}

		/// <summary>
		/// Executes a query for this connection.
		/// </summary>
		/// <param name="strQuery"></param>
		/// <param name="pars"></param>
		/// <param name="maxRows"></param>
		/// <returns></returns>
		internal int OpenQuery(string sqlCommand, StDBParam[] pars, long maxRows)
		{
			int queryId = 0;

			// The ID comes from StDBQueryManager and is registered here so CloseQuery, GetQuery
			// and Close can find it; a count above one means an earlier query was not closed.
			queryId = StDBQueryManager.Create(this, sqlCommand, pars, maxRows);

			m_LastTimeUsed = DateTime.Now;

			m_queries.Add(queryId);
			
			if (m_queries.Count>1)
			{
				Log(LogType.warning, "Unexpected query.", m_queries.Count.ToString() + " queries opened in connection. (" + sqlCommand + ")" );
			}

			return queryId;
		}

		internal int OpenQuery(string tableName, string[] tableColumns, string tableFilter, string tableOrder, StDBParam[] pars, long maxRows)
		{
			int queryId = 0;

			// Same as the SQL overload, for a table query built from name, columns, filter and
			// order.
			queryId = StDBQueryManager.Create(this, tableName, tableColumns, tableFilter, tableOrder, pars, maxRows);

			m_LastTimeUsed = DateTime.Now;

			m_queries.Add(queryId);
			
			if (m_queries.Count>1)
			{
				Log(LogType.warning, "Unexpected query.", m_queries.Count.ToString() + " queries opened in connection. Table: " + tableName + ", Filter:" + tableFilter );
			}

			return queryId;
		}

		/// <summary>
		/// Closes a query for this connection.
		/// </summary>
		/// <param name="queryHandle"></param>
		internal void CloseQuery(int queryHandle)
		{
			// Only IDs registered on this connection are removed from the manager; an unknown ID
			// logs a warning and removes nothing, so a query owned by another connection cannot be
			// closed through this one.
			if (m_queries.Contains(queryHandle))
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
			// Returns null for IDs this connection does not own, even if the manager knows them.
			if (m_queries.Contains(queryHandle))
			{
				return StDBQueryManager.GetQuery(queryHandle);
			}
			return null;
		}

		/// <summary>
		/// Executes a SQL statement that does not return query result (i.e.: inserts, deletions, updates, DDL...).
		/// </summary>
		/// <param name="sqlCommand"></param>
		/// <param name="pars"></param>
		/// <returns></returns>
		internal int Execute(string sqlCommand, StDBParam[] pars)
		{
			// A new StDBCommand is built for every call; its StDBExceptions propagate to the
			// caller.
			StDBCommand dbCommand = new StDBCommand(this, sqlCommand, pars);

			m_LastTimeUsed = DateTime.Now;

			return dbCommand.Execute();
		}

		/// <summary>
		/// Closes the connection.
		/// </summary>
		internal bool Close()
		{
			// The IoT path returns true without touching registered queries.
			if (m_bAzureIoTHubConnection)
			{
				m_dbConnection = null;
				return true;
			}

			// Queries are dropped before the null check, so they are removed even when no
			// underlying connection exists; in that case the method returns false.
			foreach(int queryId in m_queries)
			{
				StDBQueryManager.Remove(queryId);
			}
			m_queries.Clear();

			m_TimeOpen = DateTime.MinValue;

			if (m_dbConnection == null)
			{
				return false;
			}

			bool bSuccess = true;

			// The pooled connection is released with the same raw connection string that Open
			// used.
			if (m_provider.SingleConnection)
			{
				try
				{
					StDBConnectionPool.Close(Config.ConnectionString);
					Log(LogType.trace, "Database - Connection closed - Success", "");
				}
				catch(System.Exception e)
				{
					Log(LogType.error, "Database - Connection closed - Failure", e.Message);
					bSuccess = false;
				}
			}
			else
			{
				// StDBCommand closes the connections it opened, so a dedicated connection is
				// usually Closed here and disposed at once; only one still Open is handed to the
				// background thread.
				if (m_dbConnection.State == ConnectionState.Open)
				{
					// Make this a non-blocking call to avoid hanging if the communication with the DB is lost
					Log(LogType.trace, "Database - Connection queued to be closed - Pending", "");
					CloseOpenConnectionAsync();
				}
				else
				{
					try
					{
						m_dbConnection.Dispose();
						Log(LogType.trace, "Database - Connection closed - Success", "");
					}
					catch(System.Exception e)
					{
						Log(LogType.error, "Database - Connection closed - Disposal Failure", e.Message);
						bSuccess = false;
					}
				}
			}
			// Cleared on every path, including the background one, where the close thread keeps
			// its own reference in connToClose.
			m_dbConnection = null;
			return bSuccess;
		}

		// (USADEV-39116b-1689) WatchdogWarningDelay and WatchdogAbortDelay moved to top of class

		/// <summary>
		/// Closes the given connection in a background thread and returns immediately.
		/// This prevents the caller from blocking when the connection is in a half-open
		/// state (e.g., when the client crashes without a clean shutdown).
		/// A watchdog thread monitors the operation and logs warnings/errors if it takes too long.
		/// If the close operation exceeds WatchdogAbortDelay, the thread is aborted to prevent
		/// indefinite blocking.
		/// </summary>
		private void CloseOpenConnectionAsync()
		{
			// The thread owns this reference from now on; Close sets m_dbConnection to null right
			// after this method returns.
			IDbConnection connToClose = m_dbConnection;
			// (USADEV-39116b-1689) Capture values locally — do NOT reference the member variables
			// since they can be modified by other operations (e.g., disabling this connection's
			// client) before the LogState/LogCompletionLog strings are built.
			int clientId = m_clientId;
			int connId = m_id;

			// (USADEV-39116b-1689) Use CancellationTokenSource instead of busy-wait polling.
			CancellationTokenSource watchDogCts = new CancellationTokenSource();

			// Close, the error handling, Dispose and the counter decrement all run on this thread,
			// so the caller never waits on the driver.
			Thread closeThread = new Thread(() =>
			{
				try
				{
					connToClose.Close();
					Logger.Log(LogType.trace, clientId, connId,
						"Database - Connection closed - Success");
				}
				catch (System.Threading.ThreadAbortException)
				{
					// Thread.ResetAbort cancels the pending abort so the exception
					// is not rethrown at the end of this block
					System.Threading.Thread.ResetAbort();
					// Reached when the watchdog aborts this thread; the abort is reset so the
					// finally block and thread exit run normally.
					Logger.Log(LogType.error, clientId, connId,
						"Database - Connection close timed out after 5 minutes and was abandoned");
				}
				catch (Exception e)
				{
					Logger.Log(LogType.error, clientId, connId,
						"Database - Connection closed - Failure", e.Message);
				}
				finally
				{
					// Cancel wakes the watchdog's pending Task.Delay. ObjectDisposedException is
					// ignored because the watchdog disposes the token source in its own finally,
					// which can happen first, for example after it aborts this thread.
					try { watchDogCts.Cancel(); } catch (ObjectDisposedException) { }

					// Dispose runs whether Close succeeded, failed or was aborted, and any error
					// from it is ignored.
					try { connToClose.Dispose(); }
					catch { }

					//(USADEV-39116b-1654) Track thread completion to detect leaked start/stop
					int remaining = System.Threading.Interlocked.Decrement(ref s_activeCloseThreads);
					Logger.Log(LogType.trace, clientId, connId,
						string.Format("Database - Connection close thread finished ({0} still active)", remaining));
				}
			});

			// As a background thread it does not keep the process alive while a close hangs.
			closeThread.IsBackground = true;
			// For example, client 12 with connection 3 gives the thread name "12-3-DB-ConnClose".
			closeThread.Name = string.Format("{0}-{1}-DB-ConnClose", clientId, connId);

			//(USADEV-39116b-1654) Track thread start to detect leaked start/stop
			int active = System.Threading.Interlocked.Increment(ref s_activeCloseThreads);
			Logger.Log(LogType.trace, clientId, connId,
				string.Format("Database - Connection close thread started ({0} active)", active));

			// The counter was incremented before Start, so the thread's decrement cannot run first
			// and briefly report a negative count.
			closeThread.Start();

			// (USADEV-39116b-1689) Watchdog task: monitor the close thread and log warnings.
			// After WatchdogAbortDelay total (30s + 270s = 5min), abort the thread to prevent
			// indefinite blocking. This stops the ODBC driver from continuing to leak
			// SQLFreeStmt calls for orphaned prepared statement handles.
			Task.Run(async () =>
			{
				try
				{
					// Timeline: if the close finishes at 10 s, Cancel makes this Delay throw and
					// nothing is logged; if it finishes at 100 s, one warning is logged at 30 s;
					// if it is still running at 300 s, an error is logged and the thread is
					// aborted.
					await Task.Delay(WatchdogWarningDelay, watchDogCts.Token);
					if (closeThread.IsAlive)
					{
						Logger.Log(LogType.warning, clientId, connId,
							"Database - Connection close is taking more than 30s. The connection may be half-open");

						await Task.Delay(WatchdogAbortDelay, watchDogCts.Token);
						if (closeThread.IsAlive)
						{
							Logger.Log(LogType.error, clientId, connId,
								"Database - Connection close timed out after 5 minutes. It will be abandoned");
#pragma warning disable SYSLIB0006 // Thread.Interrupt/Abort obsolete in .NET 5; needed for .NET Framework
							// Abort() (not Interrupt) is required: Interrupt() only signals threads in
							// a wait/sleep/join state, but the close thread here is actively running
							// stmt_end()/SQLFreeStmt in the ODBC driver with no .NET wait primitive to
							// interrupt. ThreadAbortException tears the thread down immediately while
							// it is stuck in the native driver code.
							closeThread.Abort();
#pragma warning restore SYSLIB0006
						}
					}
				}
				catch (OperationCanceledException)
				{
					// closeThread finished in time and closed watchDogCts early — all watchdog logic abandoned
				}
				finally
				{
					// Runs on every path, so the token source is always disposed by the watchdog.
					watchDogCts.Dispose();
				}
			});
		}

		/// <summary>
		/// Logs given message (and details) to the database log plugin.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="message"></param>
		/// <param name="detail"></param>
		internal void Log(LogType type, string message, string detail = "")
		{
			// Uses the current client and connection IDs at call time, unlike the background
			// close, which uses captured copies.
			Logger.Log(type, m_clientId, m_id, message, detail);
		}

		/// <summary>
		/// Logs given message (and details) to the database log plugin.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="message"></param>
		/// <param name="detail"></param>
		/// <param name="connection_string">(USADEV-40823-2021) Append connection string to log message</param>
		internal void LogConnectionString(LogType type, string message, string detail, string connection_string)
		{
			Logger.LogConnectionString(type, m_clientId, m_id, message, detail, connection_string);
		}

		/// <summary>
		/// Creates a connection string with the translation from SDD , adding user
		/// </summary>
		/// <param name="bIncludeUser">include user </param>
		/// <returns>String with connection string with translated sdd connection</returns>
		internal string TranslatedConnectionString(bool bIncludeUser)
		{
			string strConnection = "";
			StDBProvider provider = Provider;
			StDBConnectionConfig config = Config;

			// OleDb receives the configured string unchanged, including its Provider= part.
			if (provider.ConnectionClass == "System.Data.OleDb.OleDbConnection")	
			{
				strConnection = config.ConnectionString;
			}
			else
			{ 
				// Otherwise parse and strip provider part
				string[] strParts = config.ConnectionString.Split(';');
				// For other providers the string is split on ';', segments containing "PROVIDER="
				// in any case are dropped, and the rest are rejoined with ';'. Empty segments
				// survive, so "a=1;" stays "a=1;".
				for(int i=0; i<strParts.Length; i++)
				{
					if (strParts[i].ToUpperInvariant().IndexOf("PROVIDER=")<0)
					{
						// MYSQLPROV also drops Extended Properties and Integrated Security
						// segments.
						if (provider.Name.CompareTo("MYSQLPROV")==0)
						{
							string strPartUpper = strParts[i].ToUpper();
							if (strPartUpper.IndexOf("EXTENDED PROPERTIES=")>=0 || strPartUpper.IndexOf("INTEGRATED SECURITY=")>=0)
							{
								continue;
							}
						}
						if (provider.ConnectionClass.Equals("System.Data.SqlClient.SqlConnection") || provider.ConnectionClass.Equals("Microsoft.Data.SqlClient.SqlConnection"))
						{
							// The upper-cased, trimmed copy is used only for matching; a segment
							// that is not replaced keeps its original text.
							string strPartUpper = strParts[i].ToUpper().Trim();

							if (strPartUpper.IndexOf("USE ENCRYPTION FOR DATA")>=0)
							{
								// The whole segment is replaced by Encrypt=true, whatever value it
								// had.
								strParts[i] = "Encrypt=true";
							}
							if (strPartUpper.IndexOf("TRUST SERVER CERTIFICATE")>=0)
							{
								// Only the key is renamed; the segment's own value is kept.
								strParts[i] = "TrustServerCertificate=" + strParts[i].Substring(strParts[i].IndexOf('=') + 1);
							}
							// Server SPN segments are dropped, as is a segment that is exactly
							// "CONNECT TIME" with no value.
							if (strPartUpper.IndexOf("SERVER SPN")>=0 || strPartUpper.Equals("CONNECT TIME"))
							{
								continue;
							}
							if (strPartUpper.Equals("DATATYPECOMPATIBILITY=80"))
							{
								strParts[i] = "Type System Version=SQL Server 2005";
							}
						}
						if (strConnection.Length > 0)
						{
							strConnection += ";";
						}

						strConnection += strParts[i];
					}
				}
			}
			// stripped the .sdd 
			if (provider.ConnectionClass == "System.Data.Odbc.OdbcConnection")
			{
				// Replace is case-sensitive and applies to the whole string, so every exact "Data
				// Source", in keys or values, becomes "DSN".
				strConnection = strConnection.Replace("Data Source","DSN").Trim(' ');
			}
			else if (provider.Name.CompareTo("MYSQLPROV")==0)
			{
				//Data Source = "c:\temp\json.csv";TableName=json.csv;... => Database=c:\temp\json.csv;...
				strConnection = strConnection.Replace("Data Source","Database").Trim(' ');

				// Connection locally => View Logs => Database to verify this information
				// Database=c:\temp\json.csv;... => Data Source="c:\temp\json.csv";
				strConnection = strConnection.Replace("Location","Data Source").Trim(' ');
			}

			// User & password are not contained in .SDD or Connection String. they are added after the login 
			if (bIncludeUser)
			{
				// User and password are appended only when non-empty, quoted by the provider's
				// connection string rules where needed; e.g. "Server=x" with user "u" gives
				// "Server=x; User ID=u", while a password a;b is written Password="a;b".
				bool odbcRules = (provider.ConnectionClass == "System.Data.Odbc.OdbcConnection");
				if (config.User.Length>0)
				{
					StringBuilder userPart = new StringBuilder();
					DbConnectionStringBuilder.AppendKeyValuePair(userPart, "User ID", config.User, odbcRules);
					strConnection = strConnection + "; " + userPart;
				}
				if (config.Password.Length>0)
				{
					StringBuilder passwordPart = new StringBuilder();
					DbConnectionStringBuilder.AppendKeyValuePair(passwordPart, "Password", config.Password, odbcRules);
					strConnection = strConnection + "; " + passwordPart;
				}
			}

			return strConnection;
		}

		/// <summary>
		/// Create a new connection instance of class
		/// </summary>
		/// <returns>connection </returns>
		internal IDbConnection CreateConnectionInstance() {
			System.Data.IDbConnection conn = null;
			
			if (m_provider == null)
			{
				throw new StDBException(m_id, "", StResourceMgr.GetString("Connection.Could.Not.Be.Created") + " " + StResourceMgr.GetString("Unknown.Provider"));
			}

			// Create and instance of connection
			try
			{
				// Loads the provider assembly from its configured name and directory; loader
				// errors are traced rather than thrown.
				Assembly assembly = Studio.ADOServer.Miscellaneous.AssemblyLoader.LoadAssembly(
					m_provider.Assembly,
					m_provider.AssemblyDir,
					msg => StTracer.Trace(LogType.error, -1, -1, msg));

				if (assembly == null)
				{
					// This exception is raised inside the try, so the catch below wraps it again,
					// with the connection-class message and this one as its inner exception.
					throw new StDBException(m_id, "", StResourceMgr.GetString("Connection.Could.Not.Be.Created") + " " + StResourceMgr.GetString("Assembly.Could.Not.Be.Loaded") + " [" + m_provider.Assembly + "] ");
				}

				// CreateInstance uses the class name and a parameterless constructor; it returns
				// null when the type is not found, which the check below reports.
				conn = (System.Data.IDbConnection)assembly.CreateInstance(m_provider.ConnectionClass);
			}
			catch (System.Exception e)
			{
				throw new StDBException(m_id, "", StResourceMgr.GetString("Connection.Could.Not.Be.Created") + " " + StResourceMgr.GetString("Error.Create.Connection.Class") + " [" + m_provider.ConnectionClass + "] ", e);
			}

			if (conn == null)
			{
				throw new StDBException(m_id, "", StResourceMgr.GetString("Connection.Could.Not.Be.Created") + " " + StResourceMgr.GetString("Error.Create.Connection.Class") + " [" + m_provider.ConnectionClass + "] ");
			}

			return conn;
		}

		/// <summary>
		/// Opens a new connection for StDBConnectionPool, logs any open failure instead of
		/// throwing, and returns the connection open, so the pool keeps sharing it.
		/// </summary>
		public IDbConnection OpenNewConnection()
		{
			System.Data.IDbConnection conn = CreateConnectionInstance();

			conn.ConnectionString = TranslatedConnectionString(true);

			try
			{
				conn.Open();
				LogConnectionString(LogType.trace, "Open Database Connection", "Success", conn.ConnectionString);
			}
			catch(System.Exception e)
			{
				LogConnectionString(LogType.error, "Could not open connection.", e.ToString(), conn.ConnectionString);
			}

			return conn;
		}

	}


}
