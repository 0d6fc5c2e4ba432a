/*
 * Maps a table described by parallel arrays of column names and type codes onto SQL statements
 * through a provider abstraction. It inserts, updates, deletes and queries rows, and can shift,
 * decimate and merge query results. The constructor builds a physical column layout that may hold
 * an extra "_ms" column after each datetime and a trailing "Bias" column. Every SQL builder and
 * parameter filler numbers its placeholders against that layout, so the builders and FillValues
 * must be kept in step. Inserts, updates and deletes run under the monitor of a pooled non-query
 * connection. Queries run on a separate or shared query connection, buffer their rows in
 * m_dataRows, and are then walked with a cursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Studio.ADOServer.Miscellaneous;
using Studio.ADOServer.DB;
using System.Globalization;
using System.Threading;
using System.Text;

namespace Studio.ADOServer.ADO
{
    internal class StDBConnection : IDisposable, IStDBConnectionPoolUser
	{
		internal const int MAIN = 0;
		internal const int BACK = 1;
		internal const int CONNECTIONS = 2;

		/// <summary>
		/// Codes 0 to 7 are comparisons that refer to a column and consume one value.
		/// </summary>
		public const int CRITERIA_EQUAL = 0;
		public const int CRITERIA_NOT_EQUAL = 1;
		public const int CRITERIA_LIKE = 2;
		public const int CRITERIA_NOT_LIKE = 3;
		public const int CRITERIA_LESS = 4;
		public const int CRITERIA_LESS_EQUAL = 5;
		public const int CRITERIA_GREATER = 6;
		public const int CRITERIA_GREATER_EQUAL = 7;
		/// <summary>
		/// Boundary used throughout: criteria codes at or below this value name a column and
		/// produce parameters, and codes above it are written as bare SQL tokens. It is also used
		/// as spare capacity when the column lists are expanded.
		/// </summary>
		public const int MAX_VALUE_CRITERIA = 10;
		public const int CRITERIA_OR = 11;
		public const int CRITERIA_AND = 12;
		public const int CRITERIA_PARENTESIS_OPEN = 13;
		public const int CRITERIA_PARENTESIS_CLOSE = 14;

		// To know when a datatable sent in the save the milliseconds are saved
		public const int MMS_PROVIDER = 0;  // go ask the interface if it must be saved
		public const int MMS_DISABLED = 1;  // not save MMS
		public const int MMS_ENABLED = 2;   // save MMS in the time stamp
		public const int MMS_SEPARATE = 3;  // save MMS in the separate column

		// column data types
		private const int ST_DB_BOOL = 0;
		private const int ST_DB_INT = 1;
		private const int ST_DB_DOUBLE = 2;
		private const int ST_DB_STRING = 3;
		private const int ST_DB_DATETIME = 5;

		/// <summary>
		/// Shared configuration object, changed by the constructor: saveMSec is resolved and
		/// colsExist is replaced to match the expanded layout.
		/// </summary>
		StDBConfig m_config;
        /// <summary>
        /// Passed as the wait to Monitor.TryEnter when OpenNonQuery locks a freshly opened
        /// connection.
        /// </summary>
        private static int OPEN_NON_QUERY_TIME_OUT = StDBSettings.GetInt("Communication", "OpenNonQueryTimeOut", 30000); // Miliseconds
        /// <summary>
        /// When set, failing to get the connection lock in OpenNonQuery ends the whole process
        /// instead of returning false.
        /// </summary>
        private static bool ENABLE_WATCH_DOG = (StDBSettings.GetInt("Options", "EnableWatchDog", 0) == 1);

		/// <summary>
		/// Physical column list: each caller column, then a "&lt;name&gt;_ms" column after every
		/// datetime in MMS_SEPARATE mode, then a final "Bias" column when saveBias is set.
		/// </summary>
		string[] m_columns;
		/// <summary>
		/// Maps a caller column index to its position in m_columns; with saveBias it has one extra
		/// last entry pointing at Bias.
		/// </summary>
		int[] m_colStartIndexes;
		int[] m_types;
		int[] m_keys;
        /// <summary>
        /// Key indexes in the caller's numbering, kept for comparing buffered rows in
        /// AddSecDataRows.
        /// </summary>
        int[] m_originalKeys;
		/// <summary>
		/// Erase indexes mapped to physical positions, passed to StDB.EditTable with the keys.
		/// </summary>
		int[] m_indexes;
		/// <summary>
		/// Types of the columns picked by the last Query, one per output value, with ST_DB_INT
		/// appended for the bias; GetRowValues converts reader values by these.
		/// </summary>
		int[] m_typesQuery;
		/// <summary>
		/// Cursor into m_dataRows; -1 means before the first row, so the first GetNext lands on row
		/// 0.
		/// </summary>
		int m_pos;

		/// <summary>
		/// Constructor of the provider's parameter type taking (string, object), found once by
		/// reflection in CreateNewParam.
		/// </summary>
		ConstructorInfo m_paramConstructor;
		/// <summary>
		/// Insert command kept across calls together with m_InsertParameters; dropped by
		/// DestroyInsertCommand.
		/// </summary>
		IDbCommand m_cmdInsert;

        /// <summary>
        /// Insert statement naming every physical column, built by the constructor and reused for
        /// rows that contain no null value.
        /// </summary>
        private String m_insertCmd = "";
		StDBProvider m_provider;
		internal IDbConnection m_connection;
		internal IDbConnection m_queryConnection;
		/// <summary>
		/// Set when opening the separate query connection fails; after that OpenQuery reopens only
		/// when CanRetry allows it.
		/// </summary>
		internal bool m_queryFailed;
		/// <summary>
		/// Environment.TickCount of the last allowed retry, -1 until CanRetry first runs.
		/// </summary>
		private int m_lastTick = -1;
		/// <summary>
		/// Command timeouts in seconds: m_timeOut for inserts and m_longTimeOut for updates,
		/// deletes and selects. Both can be overridden from the Communication settings.
		/// </summary>
		private int m_timeOut = 2;
		private int m_longTimeOut = 5;
		private int m_queryTimeOut = 60;
		object[] m_sqlValues;

		/// <summary>
		/// When true and the first column is a datetime, FillRandomData groups rows into time
		/// windows instead of copying them.
		/// </summary>
		bool m_enableDecimation;
        bool m_isTrend; // used to know if a deciamtion must be performed (first column is datetime)
		/// <summary>
		/// Width of each decimation window, set in milliseconds by SetDecimation.
		/// </summary>
		TimeSpan m_decimationInterval;

		// member variables for reading the rows
		private IDataReader m_reader;

        // A list to cache the dataRows parameters.
        private System.Collections.ArrayList m_InsertParameters = null;

        // Rows read by the queries
        private ArrayList m_dataRows = new ArrayList();
        /// <summary>
        /// Extra rows given through AddSecQueryRegister. The next Query merges those whose key is
        /// not already present, then empties this list.
        /// </summary>
        private ArrayList m_secDataRows = new ArrayList();

        /// <summary>
        /// Monitoring logs per statement kind. Each operation fills its log in its finally block
        /// with the SQL text and the parameter values written into it.
        /// </summary>
        private CommandInformation addRegisterCommands = new CommandInformation();
        private CommandInformation queryCommands = new CommandInformation();
        private CommandInformation updateCommands = new CommandInformation();
        private CommandInformation deleteCommands = new CommandInformation();

        // Return the information of all the commands executed.
        public List<cmdInfoItem> getAddRegisterCommands()
        {
            return addRegisterCommands.getCommands();
        }

        public List<cmdInfoItem> getQueryCommands()
        {
            return queryCommands.getCommands();
        }

        public List<cmdInfoItem> getUpdateCommands()
        {
            return updateCommands.getCommands();
        }

        public List<cmdInfoItem> getDeleteCommands()
        {
            return deleteCommands.getCommands();
        }

		/// <summary>
		/// Read once from settings. ReplaceValues puts this culture on the calling thread so
		/// inlined dates and numbers always use one format.
		/// </summary>
		static  CultureInfo  CULTURE_INFO = new CultureInfo(StDBSettings.GetString("Options", "CultureInfo", "en-US"));

        //----------
		// Ctor
		//----------
		public StDBConnection( StDBConfig config, string[] columns, int[] types, int[] keys, int[] indexes )
		{
			// Resolves the provider and expands the column, key and index lists to the physical
			// layout. It then tries one connection, which also checks the table, and builds the
			// cached insert text. A failed connection is only logged, so the object can still open
			// one later.
			m_config = config;
			m_provider = StDBProvider.GetProvider(config.connection);

			// MMS_PROVIDER is resolved here once, so every later check sees one of the concrete
			// modes.
			if (m_config.saveMSec == MMS_PROVIDER)
				m_config.saveMSec = m_provider.SaveMSec;

			// diff reserves a last slot in m_colStartIndexes for the Bias column.
			int diff = m_config.saveBias ? 1 : 0;
			if (m_config.colsExist == null)
				m_config.colsExist = new bool[ columns.Length ];

			ArrayList tempColumns;
			ArrayList tempTypes;
			ArrayList tempColsExist;
			// Example: columns [Time, Value] with Time a datetime give m_columns [Time, Time_ms,
			// Value] and m_colStartIndexes [0, 2]. With saveBias, Bias is added at 3 and the third
			// entry is 3.
			if (m_config.saveMSec == MMS_SEPARATE)
			{
				tempColumns = new ArrayList(columns.Length + MAX_VALUE_CRITERIA);
				tempTypes = new ArrayList(types.Length + MAX_VALUE_CRITERIA);
				tempColsExist = new ArrayList(m_config.colsExist.Length + MAX_VALUE_CRITERIA);
				m_colStartIndexes = new int[columns.Length + diff];
				for (int i = 0, len = columns.Length; i < len; i++)
				{
					m_colStartIndexes[i] = tempColumns.Count;
					tempColumns.Add(columns[i]);
					tempTypes.Add(types[i]);
					tempColsExist.Add(m_config.colsExist[i]);
					if (types[i] == ST_DB_DATETIME)
					{
						tempColumns.Add(columns[i] + "_ms");
						tempTypes.Add(ST_DB_INT);
						tempColsExist.Add(false);	// field is added at runtime
					}
				}
			}
			else
			{
				// Without separate milliseconds the layout keeps the caller's order, so
				// m_colStartIndexes is the identity mapping.
				tempColumns = new ArrayList(columns);
				tempTypes = new ArrayList(types);
				tempColsExist = new ArrayList(m_config.colsExist);
				m_colStartIndexes = new int[columns.Length + diff];
				for (int i = 0; i < columns.Length; i++)
					m_colStartIndexes[i] = i;
			}

			if (m_config.saveBias)
			{
				// The last start index points at Bias, so code that indexes by the caller's column
				// count reaches it.
				m_colStartIndexes[m_colStartIndexes.Length - 1] = tempColumns.Count;
				tempColumns.Add("Bias");
				tempTypes.Add(ST_DB_INT);
				tempColsExist.Add(false);	// field is added at runtime
			}
	
			m_columns  = new string[tempColumns.Count];
			m_types = new int[tempTypes.Count];
			// colsExist is rebuilt to the expanded length, so from here the config describes
			// physical columns, not the caller's.
			m_config.colsExist = new bool[tempColsExist.Count];

			for (int i = 0; i < tempColumns.Count; i++)
			{
				m_types[i] = (int)tempTypes[i];
				m_columns[i] = (string)tempColumns[i];
				m_config.colsExist[i] = (bool)tempColsExist[i];
			}

            // Keys come in the caller's numbering. Each is mapped to its physical position, and a
            // datetime key in separate mode also pulls in its _ms column. Example: keys [0] with
            // Time a datetime give m_keys [0, 1].
            if (keys != null && keys.Length > 0 && m_colStartIndexes.Length > 0)
            {
				ArrayList templist = new ArrayList();
                for (int i = 0; i < keys.Length; i++)
                {
                    int index = m_colStartIndexes[keys[i]];
                    templist.Add(index);
					if (m_types[index] == ST_DB_DATETIME && m_config.saveMSec == MMS_SEPARATE)
						templist.Add(index + 1);
                }

				m_keys = new int[templist.Count];
				for (int i = 0; i < templist.Count; i++)
                    m_keys[i] = (int)templist[i];

                m_originalKeys = keys;
            }

            
            // Settings override the defaults above; the values are used as CommandTimeout, in
            // seconds.
            m_timeOut = StDBSettings.GetInt("Communication", "TimeOut", m_timeOut);
            m_longTimeOut = StDBSettings.GetInt("Communication", "LongTimeOut", m_longTimeOut);

			// Create the list of indexes to erase the registers after receive an Erase signal
			if (indexes != null && indexes.Length > 0)
			{
				// Asume that the fields where sorted by index and the indexes aren't repited
				ArrayList templist = new ArrayList();
				// Get the real mapped column.
				for (int i = 0; i < indexes.Length; i++)
				{
					// Same mapping as for keys, so an erase index on a datetime covers both its
					// time and millisecond columns.
					int index = m_colStartIndexes[indexes[i]];
					templist.Add(index);

					if (m_types[index] == ST_DB_DATETIME && m_config.saveMSec == MMS_SEPARATE)
						templist.Add(index + 1);
				}

				m_indexes = new int[templist.Count];
				for (int i = 0; i < templist.Count; i++)
					m_indexes[i] = (int)templist[i];
			}
			// open a connection to the server
			//	in order to check that version, schema,
			//	tables exist
			try
			{
				// open connection
				OpenNonQuery();
			}
			catch (Exception e)
			{
				StDB.Log( LogType.error, e.Message);
			}
			// Called with null to build and cache the insert statement that covers every physical
			// column.
			CreateInsertCmd(null);
		}

        //-----------------------------
		// Returns if a connection is open
        //-----------------------------
        internal bool IsConnected()
		{
			// Any state but Closed, including Connecting or Executing, counts as connected. The
			// check takes the connection's monitor like the other users of m_connection.
			bool ret = false;
			if (m_connection != null)
			{
			    try
			    {
				    Monitor.Enter(m_connection);
				    ret = (m_connection.State != System.Data.ConnectionState.Closed);
				}
				finally
			    {
				    Monitor.Exit(m_connection);
			    }
			}

			return ret;
		}

		//-----------------
		// Get Column
		//-----------------
		// Create DB compatible column name
		internal string GetColumn(int col)
		{
			// With delimiters disabled the raw name is used; otherwise the provider adds its
			// quoting.
			if (m_config.disableDelimiters)
				return m_columns[col];

			return m_provider.GetColumn(m_columns[col]);
		}

        //-----------------
		// Get Table
		//-----------------
		internal string GetTable()
		{
			if (m_config.disableDelimiters)
				return m_config.table;

			return m_provider.GetTable(m_config.table);
		}

		

        //-----------------------
        // Create Insert Command
        //------------------------
		internal string CreateInsertCmd(object[] values)
		{
			// After this loop i is the index of the first null value, or values.Length when none
			// is null.
			int i = 0;
			if (values != null)
			{
				for(int len = values.Length; i < len; i++)
				{
					if (values[i] == null || values[i] == DBNull.Value)
					{	// the next values must be null since field order is mandatory
						break;
					}
				}
			}

            // The cached statement is returned when no row is given or the row has no null.
            // Otherwise a statement naming only the non-null columns is built.
            if (m_insertCmd != null && m_insertCmd.Length > 0)
            {
                if (values == null || i >= values.Length)
                    return m_insertCmd;
            }

			string cmd = "INSERT INTO " + GetTable() + " (";
			for (int col = 0; col < m_columns.Length; col++)
			{
				if (values == null || (values[col] != null && values[col] != DBNull.Value))
					cmd += GetColumn(col) + ", ";
			}

			cmd = cmd.TrimEnd(' ', ',') + " ) VALUES (";

			// Placeholders are numbered one after another over the non-null columns only, the same
			// numbering GetInsertCommand gives its parameters.
			int param = 0;
			for (int col = 0; col < m_types.Length; col++)
			{
				if (values == null || (values[col] != null && values[col] != DBNull.Value))
				{
					cmd += GetParam(param, true) + ", ";
					param++;
				}
			}

			cmd = cmd.TrimEnd(' ', ',') + " )";

			// Only the all-columns form is cached; statements for rows with nulls are rebuilt each
			// call.
			if (values == null)
				m_insertCmd = cmd;

			return cmd;
		}

		private string GetParam(int nParam, bool usePrefix)
		{
			// The name is the provider's base string, with the number appended when ValueAddNumber
			// is set. Example: base p, numbering on and prefix @ give @p3 for parameter 3, or p3
			// without the prefix.
			string pname = m_provider.ValueString;
			if (m_provider.ValueAddNumber)
				pname += nParam.ToString();

			if (usePrefix)
				return m_provider.ValueStringPrefix + pname;

			return pname;
		}

		//--------------------
		// Create Update Cmd
		//--------------------
		internal string CreateUpdateCmd(int[] cols, object[] values)
		{
			// cols are in the caller's numbering and are mapped to physical positions. Example in
			// separate mode with cols [Time, Value]: SET Time=p0, Time_ms=p1, Value=p2. FillValues
			// with singleMs true adds parameters in exactly this order.
			string cmd = "UPDATE " + GetTable() + " SET ";
			int param = 0;
			for (int i = 0; i < cols.Length; i++)
			{
				int index = m_colStartIndexes[cols[i]];
				if (values[i] == null || values[i] == DBNull.Value)
				{
					cmd += GetColumn(index) + "=NULL, ";
				}
				else
				{
					cmd += GetColumn(index) + "=" + GetParam(param, true) + ", ";
					if (m_config.saveMSec == MMS_SEPARATE && m_types[index] == ST_DB_DATETIME)
					{	// add the milliseconds
						param++;
						cmd += GetColumn(index + 1) + "=" + GetParam(param, true) + ", ";
					}
					param++;	// =NULL takes no parameter (FillValues adds none for it)
				}
			}
			cmd = cmd.TrimEnd(' ', ',');
			return cmd;
		}

		//--------------------
		// Create Delete Cmd
		//--------------------
		internal string CreateDeleteCmd()
		{
			// Carries no condition; Delete appends the WHERE clause from CreateCriteria.
			return "DELETE FROM " + GetTable();
		}

		//--------------------
		// Create new param
		//--------------------
		private IDbDataParameter CreateNewParam(int index, object val, IDbCommand cmd)
		{
			IDbDataParameter par = null;
			try
			{
				// The constructor is taken from the parameter type of the first command seen here
				// and reused for all later commands of this object.
				if (m_paramConstructor == null)
				{
					par = cmd.CreateParameter();
					Type[] types = new Type[] { typeof(string), typeof(object) };
					m_paramConstructor = par.GetType().GetConstructor(types);

				}

				// The name is GetParam without prefix. Any failure is logged and null is returned.
				return (IDbDataParameter)m_paramConstructor.Invoke(new object[] { GetParam(index, false), val });
			}
			catch (Exception e)
			{
				StDB.Log(LogType.error, e.Message);
			}
			return null;
		}

        //------------------------
        // Get Insert Command
        //------------------------
		IDbCommand GetInsertCommand(object[] values)
		{
            // Parameter objects are built once per insert command, one per value, each seeded with
            // a sample value of the column's type. They are rebuilt only after
            // DestroyInsertCommand has cleared the command.
            if (m_cmdInsert == null || m_InsertParameters == null)
            {
                m_cmdInsert = m_connection.CreateCommand();
               
                // values is the expanded row from GetSaveValues, so its positions index m_types
                // directly.
                int len = values.Length;
                if (m_InsertParameters == null)
                    m_InsertParameters = new ArrayList(len);
                else
                    m_InsertParameters.Clear();

                int int_value = 0;
                double double_value = 0.0;
                string string_value = " ";
                DateTime datetime_value = new DateTime(2000, 10, 20, 10, 10, 10);
                bool bool_value = false;

                for (int col = 0; col < len; col++)
                {
                    switch (m_types[col])
                    {
                        case ST_DB_INT:
                            m_InsertParameters.Add(CreateNewParam(col, int_value, m_cmdInsert));
                            break;
                        case ST_DB_STRING:
                            m_InsertParameters.Add(CreateNewParam(col, string_value, m_cmdInsert));
                            break;
                        case ST_DB_DOUBLE:
                            m_InsertParameters.Add(CreateNewParam(col, double_value, m_cmdInsert));
                            break;
                        case ST_DB_BOOL:
                            m_InsertParameters.Add(CreateNewParam(col, bool_value, m_cmdInsert));
                            break;
                        case ST_DB_DATETIME:
                            m_InsertParameters.Add(CreateNewParam(col, datetime_value, m_cmdInsert));
                            break;
                    }
                }
            }

            // Each call adds back only the non-null values, renamed to consecutive numbers so they
            // match the placeholders CreateInsertCmd builds for the same row.
            m_cmdInsert.Parameters.Clear();
            int param = 0;

			for (int col = 0; col < values.Length; col++)
			{
				if (values[col] != null && values[col] != DBNull.Value)
				{
                    IDbDataParameter ip = (IDbDataParameter)m_InsertParameters[col];
                    ip.Value = values[col];
                    ip.ParameterName = GetParam(param, false);
                    m_cmdInsert.Parameters.Add(ip);
					param++;
				}
			}

			return m_cmdInsert;
		}

		//-------------------------
		// Destroy Insert Command
		//-------------------------
		void DestroyInsertCommand()
		{
			// Clearing the command makes GetInsertCommand recreate it and its parameters on the
			// next insert.
			if (m_cmdInsert == null)
				return;

			m_cmdInsert.Dispose();
			m_cmdInsert = null;
		}

		//-------------------
		// Get Save Values
		//-------------------
		object[] GetSaveValues(object[] values)
		{
			// The last element of values is the bias slot; it is dropped when saveBias is off.
			// Except in MMS_ENABLED mode, each datetime goes through GetTimeStamp, so in
			// MMS_SEPARATE it becomes two values.
			if (m_config.saveMSec != MMS_ENABLED)
			{
				ArrayList list = new ArrayList(values.Length + 2);
				int maxIndex = values.Length;
				if (!m_config.saveBias)	// bias is stored at the last element
					maxIndex--;
				// typeIndex walks the expanded m_types while i walks the caller's values. Example
				// in separate mode without bias: [12:00:00.250, 3.5, bias] becomes [12:00:00, 250,
				// 3.5].
				int typeIndex = 0;
				
				for (int i = 0; i < maxIndex; i++)
				{
					if (m_types[typeIndex] == ST_DB_DATETIME)
					{
						object[] aux = this.GetTimeStamp(values[i]);
						for (int j = 0; j < aux.Length; j++)
						{
							list.Add(aux[j]);
							typeIndex++;
						}
					}
					else
					{
						list.Add(values[i]);
						typeIndex++;
					}
				}
				return list.ToArray();
			}
			else
			{
				// In MMS_ENABLED mode the layout matches the caller's, so only the bias slot may
				// need removing.
				if (m_config.saveBias)
					return values;

				object[] aux = new object[values.Length - 1];
				Array.Copy(values, aux, aux.Length);
				return aux;
			}
		}

		//--------------
		// Get Values
		//--------------
        object[] GetValues(object[] values, int[] cols, int[] criterias)
		{
			// Builds the parameter values for a column/value list and skips positions whose
			// criteria code is a bare token. Datetimes are split or truncated by GetTimeStamp
			// except in MMS_ENABLED mode.
			ArrayList list = new ArrayList(values.Length + 2);
			if (m_config.saveMSec != MMS_ENABLED)
			{
				for (int i = 0, len = values.Length; i < len; i++)
				{
                    if (CanAddParameter(criterias, i))
					{
						if (m_types[m_colStartIndexes[cols[i]]] == ST_DB_DATETIME)
						{
							object[] aux = this.GetTimeStamp(values[i]);
							for (int j = 0; j < aux.Length; j++)
							{
								list.Add(aux[j]);
							}
						}
						else
						{
							list.Add(values[i]);
						}
					}
				}
				return list.ToArray();
			}
			else
			{
				for (int i = 0, len = values.Length; i < len; i++)
				{
					if (CanAddParameter(criterias, i))
					{
						list.Add(values[i]);
					}
				}
			}
			return list.ToArray();
		}

		//-----------------
		// Add Register
		//-----------------
		internal bool AddRegister(object[] values)
		{
			// Returns false when no connection can be opened or it is closed. A database error is
			// logged, drops the cached insert command, and is thrown again as StADOException.
			if (!OpenNonQuery())
				return false;

			bool wasAdded = false;
			object[] saveValues = null;
			IDbCommand cmd = null;
            string errorMsg = "";
            int affectedRows = 0;

			try
			{
				Monitor.Enter(m_connection);

				if (m_connection.State != System.Data.ConnectionState.Closed)
				{
					// Order matters: the values are expanded first, then parameters are set, then
					// the text is built from the same expanded values, so placeholders and
					// parameters agree.
					saveValues = GetSaveValues(values);

					cmd = GetInsertCommand(saveValues);

					cmd.CommandText = CreateInsertCmd(saveValues);
					cmd.CommandTimeout = m_timeOut;

					cmd.ExecuteNonQuery();
					wasAdded = true;
				}
			}
			catch (Exception e)
			{
                errorMsg = e.Message;
				StDB.Log(LogType.error, e.Message );
				DestroyInsertCommand();
				throw new StADOException(m_config, cmd != null ? cmd.CommandText : null, e);
			} 
            finally
            {
                // cache commands for updating the SQL monitoring
                if (cmd != null)
                    addRegisterCommands.addDatabaseCommand(fillCmdInfo(cmd.CommandText, affectedRows, errorMsg, cmd));
                // The lock is released on every path, after the monitoring entry has been
                // recorded; affectedRows stays 0 for inserts.
                Monitor.Exit(m_connection);
            }
			return wasAdded;
		}

        /// <summary>
        /// ReplaceValues clears cmd.Parameters when it reaches the end of the text, so this runs
        /// only after the command has executed.
        /// </summary>
        cmdInfoItem fillCmdInfo(string commandText, int affectedRows, string errorMessge, IDbCommand cmd)
        {
            cmdInfoItem info = new cmdInfoItem();
            info.text = ReplaceValues(commandText, cmd);
            info.errorMsg = errorMessge;
            info.affectedRows = affectedRows;
            info.setExecutedTime();

            return info;
        }
        
        /// <summary>
        /// Closes a separate query connection, releases the pooled non-query connection and drops
        /// the cached insert command. Errors are only logged, so Dispose can finish.
        /// </summary>
        internal void Destroy()
		{
			try
			{
				EndQuery();
				CloseNonQuery();
				DestroyInsertCommand();
			}
			catch (Exception ex)
			{
				StDB.Log(LogType.error, ex.Message );
			}
		}

		//-----------------
		// IsValidQuery
		//-----------------
		bool IsValidQuery()
		{
			return IsValidQuery(false);
		}

        //-----------------
        // IsValidQuery
        //-----------------
		bool IsValidQuery(bool onlyRows)
		{
			// onlyRows is used by positional navigation, which needs buffered rows; GetNext also
			// accepts an open reader.
			if (onlyRows)
			{
				if (m_dataRows.Count == 0)
					return false;
			}
			else
			{
				if (m_reader == null && m_dataRows.Count == 0)
					return false;
			}
			return true;
		}

		//---------------------
		// Get Current Column 
		//---------------------
		private object GetColValue(int col)
		{
			// Returns null both for a database null and when no reader is open.
			if (m_reader != null)
			{
				if (m_reader.IsDBNull(col))
					return null;

				return m_reader.GetValue(col);
			}
			return null;
		}

		//----------------------
		// Unified Time Stamp
		//----------------------
		private object GetUnifiedTimeStamp(object time, object ms)
		{
			// Rebuilds a full timestamp from a whole-second value and its separate millisecond
			// column; a null millisecond value counts as 0. Example: 12:00:00 and 250 give
			// 12:00:00.250.
			int msec = 0;
			if (ms != null)
				msec = Convert.ToInt32(ms);

			if (time is System.TimeSpan)
			{
				TimeSpan timeSpan = (TimeSpan)time;
				// The TimeSpan path keeps days, hours, minutes and seconds, and only the
				// milliseconds come from the second column.
				return new TimeSpan(timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, msec);
			}

			DateTime dateTime = Convert.ToDateTime(time);
			return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, msec);
		}

		//------------------
		// Get Row Values
		//------------------
		internal object[] GetRowValues()
		{
			// Reads one reader row into output values. i walks m_typesQuery and col walks reader
			// columns, where a datetime takes two columns in separate mode. Example with types
			// [DATETIME, DOUBLE, INT bias]: i=0 reads columns 0 and 1, i=1 column 2, i=2 column 3.
			object[] rowValues = new object[m_typesQuery.Length];
			int col = 0;
			for (int i = 0, len = m_typesQuery.Length; i < len; i++)
			{
				// nextCol is computed in advance so the catch block can skip exactly this value's
				// columns.
				int nextCol = col + ((m_config.saveMSec == MMS_SEPARATE && m_typesQuery[i] == ST_DB_DATETIME) ? 2 : 1);
				try
				{
					rowValues[i] = GetColValue(col);
					// A null still advances col by this value's width so later values stay
					// aligned.
					if (rowValues[i] == null)
					{
						if (m_config.saveMSec == MMS_SEPARATE && m_typesQuery[i] == ST_DB_DATETIME)
							col += 2;
						else
							col ++;

						continue;
					}

					switch (m_typesQuery[i])
					{
						case ST_DB_BOOL:
							// Booleans are returned as integers, 0 or 1.
							rowValues[i] = Convert.ToInt32(rowValues[i]);
							break;
						case ST_DB_INT:
							rowValues[i] = Convert.ToInt32(rowValues[i]);
							break;
						case ST_DB_DOUBLE:
							rowValues[i] = Convert.ToDouble(rowValues[i]);
							break;
						case ST_DB_STRING:
							rowValues[i] = rowValues[i].ToString();
							break;
						case ST_DB_DATETIME:
							if (m_config.saveMSec != MMS_SEPARATE)
							{
								// Time-of-day values read as TimeSpan are kept as they are rather
								// than converted.
								if (!(rowValues[i] is TimeSpan))
									rowValues[i] = Convert.ToDateTime(rowValues[i]);
							}
							else
							{
								col ++;
								rowValues[i] = GetUnifiedTimeStamp(rowValues[i], GetColValue(col));
							}
							break;
						default:
							break;
					}
					col++;
				}
				catch (IndexOutOfRangeException e)
				{
					// A column index past the reader's range is not replaced by a default; it
					// propagates to the caller.
					throw e;
				}
				catch (Exception e)
				{
					// an error is thrown, insert the default value and go on with the next field
					col = nextCol;
					switch (m_typesQuery[i])
					{
						case ST_DB_BOOL:
							rowValues[i] = 0;
							break;
						case ST_DB_INT:
							rowValues[i] = 0;
							break;
						case ST_DB_DOUBLE:
							rowValues[i] = 0;
							break;
						case ST_DB_STRING:
							rowValues[i] = 0;
							break;
						case ST_DB_DATETIME:
							rowValues[i] = new DateTime(1900,1,1);
							break;
					}
					StDB.Log( LogType.error, e.Message );
				}
			}
			return rowValues;
		}

		//------------------
		// Get Next
		//------------------
		internal object[] GetNext()
		{
			// While a reader is open, the next row is read straight from it. Once Query has
			// buffered and closed the reader, rows come from m_dataRows by advancing m_pos.
			// Returns null at the end.
			if (!IsValidQuery())
				return null;

			if (m_reader != null)	//si la query reader != null (consulta) no se leen filas.
			{
                if (!m_reader.Read())
					return null;
			}
            
			if (m_dataRows.Count > 0)
			{
				m_pos++;
				if (m_dataRows.Count <= m_pos || m_pos < 0)
					return null;
			}

			if (m_reader != null)
                return GetRowValues();
			else
                return (object[])m_dataRows[m_pos];
		}

        /// <summary>
        /// Rows are only held here; the next Query merges them into its result.
        /// </summary>
        internal void AddSecQueryRegister(object[] values)
        {
            m_secDataRows.Add(values);
        }

		//-----------
		// Get Prev
		//-----------
		internal object[] GetPrevious()
		{
			// Steps back one row; at -1 it returns null and leaves the cursor there, so a later
			// GetNext starts again at row 0.
			if (!IsValidQuery(true))
				return null;

			m_pos--;
			if (m_pos < 0)
				return null;

			return (object[])m_dataRows[m_pos];
		}

		//-----------
		// Get At
		//-----------
		internal object[] GetAt(int pos)
		{
			// Reads by absolute position without moving the cursor.
			if (!IsValidQuery(true))
				return null;

			if (pos < 0 || pos >= m_dataRows.Count)
				return null;

			return (object[])m_dataRows[pos];
		}

		//-----------
		// Move To
		//-----------
		internal bool MoveTo(int pos)
		{
			if (!IsValidQuery(true))
				return false;

			// -1 and Count are allowed, so the next GetNext or GetPrevious returns the first or
			// the last row.
			if (pos < -1 || pos > m_dataRows.Count)
				return false;

			m_pos = pos;
			return true;
		}

		//---------------------
		// Create criteria
		//---------------------
		internal string CreateCriteria(int offset, int[] criterias, int[] criteriaCols, object[] values)
		{
			// Starts a WHERE clause, since append is false.
			return CreateCriteria(offset, criterias, criteriaCols, values, false);
        }

		//---------------------
		// Create criteria
		//---------------------
		internal string CreateCriteria(int offset, int[] criterias, int[] criteriaCols, object[] values, bool append)
		{
			try
			{
				// No criteria gives an empty string, so the caller's SQL has no condition.
				if (criterias == null)
					return "";

				string cmd = "";
				string Operation = null;
				// param starts at offset, so criteria placeholders continue after the SET
				// placeholders of an UPDATE.
				int param = offset;

				for (int i = 0; i < criterias.Length; i++)
				{
					int idx = 0;
					// Only comparison codes refer to a column; for tokens idx stays 0 and is not
					// used.
					if (criterias[i] <= MAX_VALUE_CRITERIA)
					{
						idx = m_colStartIndexes[criteriaCols[i]];
						if (m_config.saveMSec == MMS_SEPARATE && m_types[idx] == ST_DB_DATETIME)
						{
							// A datetime in separate mode becomes a group of three placeholders. A
							// null value adds none, since IS NULL takes no parameter.
							cmd += " " + GetSeparateMSecCriteria(criterias[i], idx, param, values[i]);
							if (values[i] != null && values[i] != DBNull.Value)
								param += 3;	// not increment the param if the is the null test operation

							continue;
						}
					}

					// if criteria column is DBNull apply the special cases
					if ((values[i] == null || values[i] == DBNull.Value) && (criterias[i] <= MAX_VALUE_CRITERIA))
					{
						// A null value turns = and <> into IS NULL and IS NOT NULL; other
						// comparisons with null write nothing for this entry.
						switch (criterias[i])
						{
							case CRITERIA_EQUAL:
								cmd += " " + GetColumn(idx) + " IS NULL";
								break;
							case CRITERIA_NOT_EQUAL:
								cmd += " " + GetColumn(idx) + " IS NOT NULL";
								break;
							default:
								break;
						}
						continue;
					}
					
					switch (criterias[i])
					{
						case CRITERIA_EQUAL:
							Operation = "=";
							break;
						case CRITERIA_NOT_EQUAL:
							Operation = "<>";
							break;
						case CRITERIA_LIKE:
							Operation = "LIKE";
							break;
						case CRITERIA_NOT_LIKE:
							Operation = "NOT LIKE";
							break;
						case CRITERIA_GREATER:
							Operation = ">";
							break;
						case CRITERIA_GREATER_EQUAL:
							Operation = ">=";
							break;
						case CRITERIA_LESS:
							Operation = "<";
							break;
						case CRITERIA_LESS_EQUAL:
							Operation = "<=";
							break;
                        case CRITERIA_OR:
                            Operation = "OR";
                            break;
                        case CRITERIA_AND:
                            Operation = "AND";
                            break;
                        case CRITERIA_PARENTESIS_OPEN:
                            Operation = "(";
                            break;
                        case CRITERIA_PARENTESIS_CLOSE:
                            Operation = ")";
                            break;
						default:
							// An unknown code puts the resource text for the error into the SQL in
							// place of an operator.
							Operation = StResourceMgr.GetString( "Criteria.Operation.Error" );
							break;
					}

                    // Example: codes [EQUAL, AND, GREATER] on columns [A, -, B] give " A = p0 AND
                    // B > p1".
                    if (criterias[i] <= MAX_VALUE_CRITERIA)
                    {
                        cmd += " " + GetColumn(idx) + " " + Operation;
                        cmd += " " + GetParam(param, true);
                        param++;
                    }
                    else
                        cmd += " " + Operation;
				}

				// append, used when the table text already holds a WHERE, wraps the criteria in
				// AND ( ... ) instead of starting a WHERE clause.
				if (cmd.Length > 0)
				{
					if(append)
						return " AND (" + cmd.TrimEnd(',', ' ') + ")";
					else
						return " WHERE " + cmd.TrimEnd(',', ' ');
				}
				return "";
			}
			catch ( Exception e )
			{
				StDB.Log( LogType.error, e.Message );
				// Logged here, then thrown again to the caller.
				throw e;
			}
		}

		/// <summary>
		/// Compares a datetime stored as a whole-second column plus a millisecond column as one
		/// value. Example for &gt;= with placeholders p, p+1, p+2: ( T &gt; p OR ( T = p+1 AND T_ms
		/// &gt;= p+2)). For = the parts are joined by AND.
		/// </summary>
		private string GetSeparateMSecCriteria(int criteria, int col, int param, object val)
		{
			if (val == null || val == DBNull.Value)
			{
				switch (criteria)
				{
					case CRITERIA_EQUAL:
						return GetColumn(col) + " IS NULL";
					case CRITERIA_NOT_EQUAL:
						return GetColumn(col) + " IS NOT NULL";
					default:
						// Only = and <> have a meaning against null here; any other operator
						// throws.
						throw new StADOException(m_config, null, null, StResourceMgr.GetString("Criteria.Null.Value.Operator"));
				}
			}

			string mainOp;
			string subOp;
			string joinOp = "OR";
			
			switch (criteria)
			{
				case CRITERIA_EQUAL:
					mainOp = "=";
					subOp = "=";
					joinOp = "AND";
					break;
				case CRITERIA_NOT_EQUAL:
					mainOp = "<>";
					subOp = "<>";
					joinOp = "OR";
					break;
				case CRITERIA_GREATER:
					mainOp = ">";
					subOp = ">";
					break;
				case CRITERIA_GREATER_EQUAL:
					mainOp = ">";
					subOp = ">=";
					break;
				case CRITERIA_LESS:
					mainOp = "<";
					subOp = "<";
					break;
				case CRITERIA_LESS_EQUAL:
					mainOp = "<";
					subOp = "<=";
					break;
				default:
					mainOp = StResourceMgr.GetString("Criteria.Operation.Error");
					subOp = StResourceMgr.GetString("Criteria.Operation.Error");
					break;
			}

			string cmd = "";
			cmd +=	"( " + GetColumn(col) + " " + mainOp + " " + GetParam(param, true) + " " + joinOp +
					" ( " + GetColumn(col) + " = " + GetParam(param + 1, true) +
							" AND " + GetColumn(col + 1) + " " + subOp + " " + GetParam(param + 2, true) +
					"))";
			return cmd;
		}

        /// <summary>
        /// True for comparison codes and when no criteria are given, meaning a plain column/value
        /// list such as a SET list.
        /// </summary>
        private bool CanAddParameter(int[] criterias, int index)
        {
            if (criterias == null)
                return true;

            if (criterias[index] <= MAX_VALUE_CRITERIA)
                return true;

            return false;

        }
		//---------------------
		// Replace Values
		//---------------------
		// Replace values in a query of a 'none' parameters capable database
        internal string ReplaceValues(string sql, IDbCommand cmd)
		{
			// Force a culture to format the date time properly
            Thread.CurrentThread.CurrentCulture = CULTURE_INFO;

            // Parameters are searched in collection order, each after the end of the previous
            // match, so they must appear in the text in the order they were added. The culture set
            // above stays on the calling thread.
            StringBuilder sb = new StringBuilder( sql.Length + 32 );
			int PosIni = 0;

			foreach (IDataParameter par in cmd.Parameters)
			{
				string parName = m_provider.ValueStringPrefix + par.ParameterName;
				int PosEnd = sql.IndexOf(parName, PosIni);

				// IndexOf gives -1 when the name is missing, which is below PosIni; the rest of
				// the text is copied and returned at once.
				if (PosEnd < PosIni)	// not found
				{
					// copy the rest of the sql and return the value
					sb.Append( sql.Substring( PosIni ) );
					return sb.ToString();
				}

				sb.Append( sql.Substring(PosIni, PosEnd - PosIni) );

				// Strings and dates are quoted and embedded quotes doubled, e.g. O'Neil becomes
				// 'O''Neil'. In MMS_ENABLED mode dates use the millisecond formatter.
				if (par.Value is DateTime || par.Value is String)
				{
                    sb.Append("'");
					if (m_config.saveMSec == MMS_ENABLED && par.Value is DateTime)
						sb.Append(((DateTime)par.Value).dateTimeToStringWithMiliseconds());
			        else
				        sb.Append( par.Value.ToString().Replace("'", "''") );
                    sb.Append( "'" );
				}
				else if (par.Value is bool)
					sb.Append((((bool)par.Value) == true)? 1 : 0);
				else
					sb.Append( par.Value.ToString() );

				// The next search starts after this placeholder, so an earlier name cannot be
				// matched again.
				PosIni = PosEnd + parName.Length;
			}

			// copy the rest of the sql and return the value
			if (PosIni < sql.Length)
				sb.Append( sql.Substring( PosIni ) );

			// clean parameters
			cmd.Parameters.Clear();

			// return the result
			return sb.ToString();
		}

		//-----------------
		// Fill Values
		//-----------------
        internal int FillValues(int offset, IDbCommand cmd, int[] cols, object[] values, int[] criterias)
		{
			// The default form adds two parameters for the time part of each datetime, as criteria
			// need.
			return FillValues(offset, cmd, cols, values, criterias, false);
		}

        //-----------------
        // Fill Values
        //-----------------
        internal int FillValues(int offset, IDbCommand cmd, int[] cols, object[] values, int[] criterias, bool singleMs)
		{
			// Adds parameters for the non-null values in the order the SQL builders write
			// placeholders. Returns how many were added, which callers use as the number of the
			// next placeholder.
			if (values == null)
				return 0;

            object[] valuesToBeSaved = GetValues(values, cols, criterias);
			int param = offset;
			int valueIndex = 0;
			// In separate mode valuesToBeSaved holds two entries per datetime, the truncated time
			// and the milliseconds, so valueIndex moves ahead of i.
			if (m_config.saveMSec == MMS_SEPARATE)
			{
				for (int i = 0, len = cols.Length; i < len; i++)
				{
                    if (CanAddParameter(criterias, i))
					{
						if (valuesToBeSaved[valueIndex] != null && valuesToBeSaved[valueIndex] != DBNull.Value)
						{
							cmd.Parameters.Add( CreateNewParam( param++, valuesToBeSaved[valueIndex], cmd ) );

							if (m_types[ m_colStartIndexes[ cols[i] ] ] == ST_DB_DATETIME)
							{	// fill the milliseconds
								// For criteria the truncated time is added twice, filling the
								// first two placeholders of GetSeparateMSecCriteria. singleMs,
								// used by Update, adds it once to match SET col=, col_ms=.
								if (!singleMs)
									cmd.Parameters.Add( CreateNewParam( param++, valuesToBeSaved[valueIndex], cmd ) );

								valueIndex ++;
								cmd.Parameters.Add( CreateNewParam( param++, valuesToBeSaved[valueIndex], cmd ) );
							}
						}
						else
						{
							// A null datetime still takes two entries in valuesToBeSaved, so both
							// are skipped.
							if (m_types[ m_colStartIndexes[ cols[i] ] ] == ST_DB_DATETIME)
								valueIndex ++;
						}
						valueIndex++;
					}
				}
			}
			else
			{
				for (int i = 0, len = cols.Length; i < len; i++)
				{
                    if (CanAddParameter(criterias, i))
					{
						if (valuesToBeSaved[valueIndex] != null && valuesToBeSaved[valueIndex] != DBNull.Value)
						{
							cmd.Parameters.Add( CreateNewParam( param++, valuesToBeSaved[valueIndex], cmd ) );
						}
						valueIndex++;
					}
				}
			}

			return (param - offset);
		}

		//--------------
		// Update
		//--------------
		internal int Update(int[] cols, object[] values, int[] criterias, int[] criteriaCols, object[] criteriaValues)
		{
			// Returns the affected row count, or -1 when no connection is open. Database errors
			// are thrown as StADOException.
			if (!OpenNonQuery())
				return -1;

			IDbCommand cmd = null;
            string errorMsg = "";
            int affectedRows = 0;

			try
			{
				Monitor.Enter(m_connection);

				if (m_connection.State != System.Data.ConnectionState.Closed)
				{
					cmd = m_connection.CreateCommand();

					string Sql = CreateUpdateCmd(cols, values);
					// SET values start at 0 with singleMs. The returned count becomes the first
					// criteria placeholder, so numbering runs on across both clauses.
					int param = FillValues(0, cmd, cols, values, null, true);
					Sql += CreateCriteria(param, criterias, criteriaCols, criteriaValues);
					FillValues(param, cmd, criteriaCols, criteriaValues, criterias);

					// For providers without SQL variables the values are written into the text and
					// the parameters cleared.
					if (m_config.disableSQLVariables)
						Sql = ReplaceValues(Sql, cmd);

					cmd.CommandText = Sql;
					cmd.CommandTimeout = m_longTimeOut;

                    affectedRows =  cmd.ExecuteNonQuery();

					// return success
                    return affectedRows;
				}

				// The connection was open when checked by OpenNonQuery but is now closed.
				return -1;
			}
			catch (Exception e)
			{
                errorMsg = e.Message;
				throw new StADOException(m_config, cmd != null ? cmd.CommandText : null, e);
			} finally {
                // The monitoring entry is recorded and the command disposed before the lock is
                // released, on success and failure alike.
                if (cmd != null)
                {
                    // cache commands for updating the SQL monitoring
                    updateCommands.addDatabaseCommand(fillCmdInfo(cmd.CommandText, affectedRows, errorMsg, cmd));
                    cmd.Dispose();
                    cmd = null;
                }
				Monitor.Exit(m_connection);
			} 
		}

		//--------------
		// Delete
		//--------------
		internal int Delete(int[] criterias, int[] criteriaCols, object[] criteriaValues)
		{
			// Same flow as Update but with criteria placeholders starting at 0.
			if (!OpenNonQuery())
				return -1;

			IDbCommand cmd = null;
            string errorMsg = "";
            int affectedRows = 0;

			try
			{
				Monitor.Enter(m_connection);

				if (m_connection.State != System.Data.ConnectionState.Closed)
				{
					cmd = m_connection.CreateCommand();

					string Sql = CreateDeleteCmd();
					Sql += CreateCriteria(0, criterias, criteriaCols, criteriaValues);
					FillValues(0, cmd, criteriaCols, criteriaValues, criterias);

					if (m_config.disableSQLVariables)
						Sql = ReplaceValues(Sql, cmd);

					cmd.CommandText = Sql;
					cmd.CommandTimeout = m_longTimeOut;

                    affectedRows =  cmd.ExecuteNonQuery();
					
					// return success
					return affectedRows;
				}

				return -1;
			}
			catch (Exception e)
			{
                errorMsg = e.Message;
				// The log line includes the SQL text when the command was created.
				if (cmd != null)
					StDB.Log( LogType.error, e.Message + "[" + cmd.CommandText + "]" );
				else
					StDB.Log( LogType.error, e.Message );

				throw new StADOException(m_config, cmd != null ? cmd.CommandText : null, e);
			} 
            finally
            {
                // cache commands for updating the SQL monitoring
                if (cmd != null)
                {
                    deleteCommands.addDatabaseCommand(fillCmdInfo(cmd.CommandText, affectedRows, errorMsg, cmd));
                    cmd.Dispose();
                    cmd = null;
                }
				Monitor.Exit(m_connection);
			}
		}

        /// <summary>
        /// -1 when there is neither an open reader nor buffered rows.
        /// </summary>
        internal int GetCurrentPos()
        {
            if (!IsValidQuery())
                return -1;

            return m_pos;
        }

		//-----------------
		// Get TimeStamp
		//-----------------
		private object[] GetTimeStamp(object timeStamp)
		{
			// Returns one value, or two in MMS_SEPARATE (whole-second time, then milliseconds).
			// MMS_ENABLED passes the value through unchanged. Null becomes DBNull in every slot,
			// and values of other types leave the slots null.
			object[] ret;
			int saveMSec = m_config.saveMSec;

			if (saveMSec == MMS_SEPARATE)
				ret = new object[2];
			else
			{
				ret = new object[1];
				if (saveMSec == MMS_ENABLED)
				{
					ret[0] = timeStamp;
					return ret;
				}
			}

			if (timeStamp == null || timeStamp == DBNull.Value)
			{
				ret[0] = DBNull.Value;
				if (ret.Length > 1)
					ret[1] = DBNull.Value;
				return ret;
			}

			if (timeStamp is System.DateTime)
			{
				System.DateTime dateTime = (System.DateTime)timeStamp;
				// Truncated to whole seconds; in separate mode the milliseconds go to the second
				// slot.
				System.DateTime val = new System.DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
				ret[0] = val;
				if (saveMSec == MMS_SEPARATE)
				{
					int ms = dateTime.Millisecond;
					ret[1] = ms;
				}
			}
			else if (timeStamp is System.TimeSpan)
			{
				System.TimeSpan timeSpan = (System.TimeSpan)timeStamp; 
				// Rebuilt from hours, minutes and seconds only, which drops whole days and the
				// sub-second part.
				System.TimeSpan val = new System.TimeSpan(timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
				ret[0] = val;
				if (saveMSec == MMS_SEPARATE)
				{
					int ms = timeSpan.Milliseconds;
					ret[1] = ms;
				}
			}
			return ret;
		}

		//-------------------
		// Update Current
		//-------------------
		internal bool UpdateCurrent(int[] cols, object[] values)
		{
			// Writes values into the row under the cursor, both in the database and in the buffer.
			// Returns false when there is no current row or nothing was updated.
			try
			{
				if (!IsValidQuery())
					return false;

				if (m_pos < 0 || m_pos >= m_dataRows.Count)
					return false;

				object[] Row = (object[])m_dataRows[m_pos];
				// Builds a WHERE that matches every column of the buffered row: one EQUAL per
				// entry of m_colStartIndexes, joined by AND. Example with 3 entries: len 5 and
				// codes [EQUAL, AND, EQUAL, AND, EQUAL] on columns 0, -, 1, -, 2.
				int len = m_colStartIndexes.Length * 2 - 1;
				int[] criterias = new int[len];
				int[] criteriaCols = new int[len];
				object[] criteriaValues = new object[len];

				for (int i = 0; i < len; i++)
				{
					if (i % 2 == 0)
					{   // even position always contain a parameter
						int pos = (i + 1) / 2;

						criterias[i] = CRITERIA_EQUAL;
						criteriaValues[i] = Row[pos];
						criteriaCols[i] = pos;
					}
					else
					{   // odd position always contain an AND operation
						criterias[i] = CRITERIA_AND;
						criteriaValues[i] = null;
						criteriaCols[i] = -1;
					}
				}

				int nUpdated = Update(cols, values, criterias, criteriaCols, criteriaValues);

				// The buffered row is changed only when the database reported updated rows.
				if (nUpdated != 0)
				{
					for (int i = 0; i < cols.Length; i++)
					{
						Row[cols[i]] = values[i];
					}
				}

				// if 0 rows updated we don't show errors.
				if (nUpdated == 0)
					return false;

				return true;
			}
			catch (Exception e)
			{
				throw new StADOException(m_config, null, e);
			}
		}

		//-------------------
		// Set Decimation
		//-------------------
		public bool SetDecimation(bool enable, int interval)
		{
			// check the first column is a date time
			if (m_types[0] != ST_DB_DATETIME)
				return false;

            // m_isTrend also turns on the bias time shift in SortWithBias and RemoveBias, even
            // when decimation is disabled.
            m_isTrend = true;
			m_enableDecimation = enable;
			m_decimationInterval = new TimeSpan(0, 0, 0, 0, interval);

			return true;
		}

		//--------------
		// Is NaN
		//--------------
		bool IsNaN(double d)
		{
			// Also treats exactly -1.5E+40 as missing. Decimation uses this to skip values and to
			// spot gaps.
			return (Double.IsNaN(d) || d == -1.5E+40);
		}

        //----------------
		// Sort With Bias
		//----------------
		List<object[]> SortWithBias(int max)
		{
			// Reads up to max rows from the open reader. With bias and trend on, it shifts each
			// timestamp by the bias in minutes and sorts by the shifted time.
			List<object[]> list = new List<object[]>();

			while (m_reader.Read() && list.Count < max)
			{
				object[] row = GetRowValues();

				if (m_config.saveBias && m_isTrend)
				{
					// The bias is the last value of the row and is added as minutes. Example:
					// 10:00 with bias 60 sorts as 11:00.
					DateTime dateTime = (DateTime)row[0];
					double diff = Convert.ToDouble(row[row.Length - 1]);
					dateTime = dateTime.AddMinutes(diff);
					row[0] = dateTime;
				}

				list.Add(row);
			}

			if (m_config.saveBias && m_isTrend)
			{
				list.Sort(
					delegate(object[] a, object[] b)
					{
						return MyCompare((DateTime)a[0], (DateTime)b[0]);
					}
				);
			}
			return list;
		}

		//------------
		// Remove Bias
		//------------
		void RemoveBias(ArrayList list)
		{
            // Undoes the shift from SortWithBias, so buffered rows keep their stored timestamps in
            // the shifted order.
            if (!m_config.saveBias || !m_isTrend)
				return;

			foreach (object[] row in list)
			{
				DateTime dateTime = (DateTime)row[0];
				double diff = Convert.ToDouble(row[row.Length - 1]);
				dateTime = dateTime.AddMinutes(-diff);
				row[0] = dateTime;
			}
		}

		//---------------
		// Fill Random
		//---------------
		void FillRandomData(int top)
		{
			// Buffers the reader's rows into m_dataRows, at most top rows or StDB.ST_MAX_RET_ROWS.
			// Without decimation rows are copied as read. With it, rows are grouped into windows
			// of m_decimationInterval and each window is written as seven rows through
			// AddToDataRows.
			m_dataRows.Clear();

			// A top of 0, a negative top, or one not below the limit uses StDB.ST_MAX_RET_ROWS.
			int max = (top > 0 && top < StDB.ST_MAX_RET_ROWS) ? top : StDB.ST_MAX_RET_ROWS;

			List<object[]> Sorted = new List<object[]>();

			 Sorted = SortWithBias(max);

			if (!m_enableDecimation)
			{	// copy reader
				foreach (object[] sortedRow in Sorted)
					m_dataRows.Add(sortedRow);

				RemoveBias(m_dataRows);
				return ;
			}

			object[] firstRow = null;
			object[] lastRow = null;
			object[] maxRow = null;
			object[] minRow = null;
			object[] row = null;
			DateTime endDateTime = DateTime.MinValue;
			int nAccum = 1;
			// nCols counts the columns to aggregate. The bias column and, in separate mode, one
			// extra reader column are excluded. Column 0 is the timestamp and is never aggregated.
			int nCols = m_reader.FieldCount;
			if (m_config.saveBias)
				nCols --;
			
			if (m_config.saveMSec == MMS_SEPARATE)
				nCols --;

			bool[] divByAcum = new bool[ nCols ];
			double[] sumValue = new double[ nCols ];
			double[] sumValueQuad = new double[ nCols ];

			object[] sumRow = null, avgRow = null, avgQuadRow = null;
            int totalRows=0;
			while (m_dataRows.Count < max)
			{  
                if (totalRows < Sorted.Count)
                {
                    row = Sorted[totalRows];
                }
                else
                {
                    row = null;
                }

				if (row == null && firstRow == null)
				{
					// empty ( return )
					RemoveBias(m_dataRows);
					return;
				}

                DateTime newDateTime = (row != null) ? (DateTime)row[0] : DateTime.MinValue;

				bool forceDiffDimension = false;
				if (endDateTime != DateTime.MinValue && row != null)
				{
					for (int i = 1; i < nCols; i++)
					{
						// A value switching between missing and present, compared with the
						// window's first row, closes the window early, so gaps are not averaged
						// over.
						forceDiffDimension = IsNaN(Convert.ToDouble(row[i])) ^ IsNaN(Convert.ToDouble(firstRow[i]));

						if (forceDiffDimension) 
						{
							break;
						}
					}
				}

				// A window is closed when time passes endDateTime, on a gap change, or at the end
				// of input. The inner test leaves out the very first row, which has no window to
				// close yet.
				if ((endDateTime == DateTime.MinValue || newDateTime > endDateTime) | forceDiffDimension | row == null)
				{
					if ((endDateTime != DateTime.MinValue && newDateTime > endDateTime) | forceDiffDimension | row == null)
					{
						sumRow = new object[ lastRow.Length ];
						avgRow = new object[ lastRow.Length ];
						avgQuadRow = new object[ lastRow.Length ];
						// All seven output rows carry the timestamp of the window's last row.
						sumRow[0] = avgRow[0] = avgQuadRow[0] = lastRow[0];
						firstRow[0] = maxRow[0] = minRow[0] = lastRow[0];

						// The bias of the last row is kept in the last slot of the average rows.
						avgQuadRow[avgQuadRow.Length - 1] = avgRow[avgRow.Length - 1] = lastRow[avgRow.Length - 1];	// bias
						for (int i = 1; i < nCols; i++)	// firstDate == lastDate
						{
							// Columns already in running-mean form hold the mean itself; the
							// others are divided by the sample count here.
							if (divByAcum[i])
							{
								avgRow[i] = sumValue[i];
								avgQuadRow[i] = sumValueQuad[i];
							}
							else
							{
								avgRow[i] = sumValue[i] / nAccum;
								avgQuadRow[i] = sumValueQuad[i] / nAccum;
							}
							// sumRow holds the window's sample count per column, not a sum.
							sumRow[i] = nAccum;
							divByAcum[i] = false;
						}

						if (m_config.saveBias)
							sumRow[nCols] = avgRow[nCols];

						AddToDataRows(sumRow, avgRow, avgQuadRow, firstRow, minRow, maxRow, lastRow);

						// Input is exhausted; the last window has been written.
						if (row == null)
						{
							RemoveBias(m_dataRows);
							return;
						}
					}

					// add to dataTable
					lastRow = row;
					// create the new row
					firstRow = lastRow.Clone() as object[];
					maxRow = lastRow.Clone() as object[];
					minRow = lastRow.Clone() as object[];

					// accumulate the values for average
					for (int i = 1; i < nCols; i++)
					{
						sumValue[i] = Convert.ToDouble(lastRow[i]);
						sumValueQuad[i] = sumValue[i] * sumValue[i];
					}

					// The window runs up to and including one interval after its first timestamp.
					// Example: interval 1000 ms and first row at 12:00:00 give a window that takes
					// rows up to 12:00:01.
					endDateTime = newDateTime.Add(m_decimationInterval);
					nAccum = 1;
				}
				else
				{
					lastRow = row;

					for (int i = 1; i < nCols; i++)
					{
						double val = Convert.ToDouble(lastRow[i]);
						if (IsNaN(val))
							continue;

						if (val < Convert.ToDouble(minRow[i]))
							minRow[i] = lastRow[i];

						if (val > Convert.ToDouble(maxRow[i]))
							maxRow[i] = lastRow[i];

						// Nan accumulate
						if (double.IsInfinity(sumValue[i]))
							continue;

						// Once a sum passes Int32.MaxValue, the column switches to a running mean:
						// sum and sum of squares are divided by nAccum once, then each new value
						// updates mean = mean * n/(n+1) + val/(n+1). Example: mean 5 over 2
						// samples and value 8 give 6.
						if (divByAcum[i] || sumValue[i] > Int32.MaxValue)
						{
							if (!divByAcum[i])
							{
								sumValue[i] /= nAccum;
								sumValueQuad[i] /= nAccum;
								divByAcum[i] = true;
							}
							sumValue[i] = sumValue[i] * (nAccum / (double)(nAccum + 1)) + val / (nAccum + 1);
							sumValueQuad[i] = sumValueQuad[i] * (nAccum / (double)(nAccum + 1)) + val * val / (nAccum + 1);
						}
						else
						{
							sumValue[i] += val;
							sumValueQuad[i] += val * val;
						}
					}
					// nAccum counts every row taken into the window.
					nAccum++;
				}
				totalRows++;
			}

			RemoveBias(m_dataRows);
		}

		//------------------
		// Add To Data Rows
		//------------------
		void AddToDataRows(object[] sumRow, object[] avgRow, object[] squaredAvgRow, object[] firstRow, object[] minRow, object[] maxRow, object[] lastRow)
		{
			// Add to the sample
			m_dataRows.Add(sumRow);
			// Seven rows per window in a fixed order: count, average, average of squares, first,
			// minimum, maximum, last. Readers of m_dataRows count on this order.
			m_dataRows.Add(avgRow);
			m_dataRows.Add(squaredAvgRow);
			m_dataRows.Add(firstRow);
			m_dataRows.Add(minRow);
			m_dataRows.Add(maxRow);
			m_dataRows.Add(lastRow);
		}

		//-------------
		// Trace Row
		//-------------
		void TraceRow(string str, object[] row)
		{
			foreach (object var in row)
			{
			}
		}

        //----------
        // Compare
        //----------
        private int MyCompare(DateTime a, DateTime b)
        {
			return a.CompareTo(b);
		}

        //----------------------
        // Add Sec Data Rows
        //----------------------
        private void AddSecDataRows(int[] orderCols, bool[] ascOrder)
        {
            // Sorts the buffered rows by key so BinarySearch can find each secondary row. Rows not
            // found are appended, then everything is sorted again by key and the ORDER BY columns.
            if (m_secDataRows.Count <= 0)
                return;

            // Create a comparer of the cols requiered.
            StRegisterComparer myComparer = new StRegisterComparer(m_originalKeys, null, null);
            // sort the rows by the keys of the data.
            m_dataRows.Sort(myComparer);

            for (int i = 0, len = m_secDataRows.Count; i < len; i++)
            {
                // if a register is not found insert it to the dataRows.
                if (m_dataRows.BinarySearch(0, m_dataRows.Count, m_secDataRows[i], myComparer) < 0)
                    m_dataRows.Add(m_secDataRows[i]);
            }

            // sort using the columns by the orderby statement of the query.
            StRegisterComparer myOtherComparer = new StRegisterComparer(m_originalKeys, orderCols, ascOrder);
            // The second sort restores the query's requested order after the appends.
            m_dataRows.Sort(myOtherComparer);

            // clear the redundant dataRows.
            m_secDataRows.Clear();
        }

		//---------
		// Query
		//---------
		internal int Query(int[] cols, int[] criterias, int[] criteriaCols, object[] criteriaValues, int[] orderCols, bool[] ascOrder, int top, int flags, string condition)
		{
			// Resets the cursor, builds a SELECT over the physical layout and runs it on the query
			// connection. The result is buffered through FillRandomData, secondary rows are merged
			// in, and the reader is closed. Returns the buffered row count, or -1 when no
			// connection is available.
			m_pos = -1;

			// open connection
			if (!OpenQuery())
				return -1;

			IDbCommand cmd = null; 
            string errorMsg = "";
            int affectedRows = 0;

            try
			{
				Monitor.Enter(m_queryConnection);

				if (m_queryConnection.State == System.Data.ConnectionState.Closed)
				{
					return -1;
				}

				bool isTrend = ((flags & 1) != 0);

				string cmdCols = "";
				// create the columns to be queried
				string cmdOrderBy = "";

				// The bias is fetched as the last column of every query when saveBias is set.
				if (m_config.saveBias)
				{	// bias is always the last column
					m_typesQuery = new int[ cols.Length + 1];
					m_typesQuery[ cols.Length ] = ST_DB_INT;	// Bias
				}
				else
					m_typesQuery = new int[ cols.Length ];

				// prepare order by for all trends
				cmdCols = "";
				// A datetime brings its _ms column along so GetRowValues can join the two.
				if (m_config.saveMSec == MMS_SEPARATE)
				{	// ST_DB_DATETIME types uses two columns when MSec is saved in the new column
					for (int i = 0; i < cols.Length; i++)
					{
						int col = m_colStartIndexes[cols[i]];
						m_typesQuery[i] = m_types[col];
						cmdCols	= cmdCols + GetColumn(col) + ", ";
						if (m_types[col] == ST_DB_DATETIME)
							cmdCols	= cmdCols + GetColumn(col + 1) + ", ";	// Second
					}
				}
				else
				{
					for (int i = 0; i < cols.Length; i++)
					{
						// m_colStartIndexes is the identity here, so cols index m_types and
						// m_columns directly.
						m_typesQuery[i] = m_types[ cols[ i ] ];	// copy row status
						cmdCols	= cmdCols + GetColumn(cols[i]) + ", ";
					}
				}

				if (m_config.saveBias)
				{
					// The last physical column is Bias whenever saveBias is set.
					cmdCols	= cmdCols + GetColumn( m_columns.Length - 1 ) + ", ";	// Bias
				}
				cmdCols = cmdCols.TrimEnd(',', ' ');

				if (orderCols != null)
				{
					cmdOrderBy +=" ORDER BY ";

					if (m_config.saveMSec == MMS_SEPARATE)
					{	// ST_DB_DATETIME types uses two columns when MSec is saved in the new column
						for (int i = 0; i < orderCols.Length; i++)
						{
							// A datetime orders by seconds and then by milliseconds, in the same
							// direction.
							cmdOrderBy += GetColumn(m_colStartIndexes[orderCols[i]]) + (ascOrder[i] ? " ASC, ": " DESC, ");
							if (m_types[ m_colStartIndexes[orderCols[i]] ] == ST_DB_DATETIME)
								cmdOrderBy	+= GetColumn(m_colStartIndexes[orderCols[i]] + 1) + (ascOrder[i] ? " ASC, ": " DESC, ");
						}
					}
					else
					{
						for (int i = 0; i < orderCols.Length; i++)
						{
							cmdOrderBy += GetColumn(m_colStartIndexes[orderCols[i]]) + (ascOrder[i] ? " ASC, ": " DESC, ");
						}
					}
					cmdOrderBy = cmdOrderBy.TrimEnd(',', ' ');
				}
				string Sql = null;


				cmd = m_queryConnection.CreateCommand();

				Sql = "SELECT ";

				// The row limit is applied in the provider's own form: TOP, ROWNUM or LIMIT.
				if (m_provider.EnableTop && top > 0)
					Sql += "TOP " + top.ToString() + " ";

				if (cmdCols != null && cmdCols.Length > 0)
					Sql += cmdCols + " FROM ";
				else
					Sql += "* FROM "; // no columns were given

				string Table = GetTable();
				Sql += Table;

				// Table text holding a WHERE, but not a sub-select, is taken as already filtered,
				// so criteria are appended with AND.
				bool Join = (Table.ToUpper().IndexOf(" WHERE ") >= 0 && Table.ToUpper().IndexOf("SELECT ") < 0);
                if (condition == null || condition.Length < 1)
                {
                    if (criterias != null)
                    {
                        // ROWNUM opens the WHERE clause, so the criteria that follow join it with
                        // AND.
                        if (m_provider.EnableRowCount && top > 0)
                        {
                            Sql += " WHERE (ROWNUM <= " + top.ToString() + ")";
                            Join = true;
                        }

                        Sql += CreateCriteria(0, criterias, criteriaCols, criteriaValues, Join);
                        // Placeholders start at 0 because a SELECT has no SET part.
                        FillValues(0, cmd, criteriaCols, criteriaValues, criterias);

                        if (m_config.disableSQLVariables)
                            Sql = ReplaceValues(Sql, cmd);
                    }
                    else if (m_provider.EnableRowCount && top > 0)
                    {
                        if (Join)
                            Sql += " AND (ROWNUM <= " + top.ToString() + ")";
                        else
                            Sql += " WHERE ROWNUM <= " + top.ToString();
                    }
                    if (cmdOrderBy != null && cmdOrderBy.Length > 0)
                        Sql += cmdOrderBy;
                    if (m_provider.EnableLimit && top > 0)
                        Sql += " LIMIT " + top.ToString();
                }
                else
                {   // to create custom queries
                    // A custom condition replaces the criteria, ORDER BY and limit entirely.
                    Sql += " WHERE " + condition;
                }

				cmd.CommandText = Sql;
				DateTime TimeIni = DateTime.Now;

                cmd.CommandTimeout = m_longTimeOut;
				m_reader = cmd.ExecuteReader();
				if (m_reader != null)
				{
					// FillRandomData empties the reader into m_dataRows, so after this the cursor
					// methods work on buffered rows only.
					if (m_provider.EnableTop && top > 0)
						FillRandomData(top);
					else
						FillRandomData(StDB.ST_MAX_RET_ROWS);

                    AddSecDataRows(orderCols, ascOrder);

					// force close
					m_reader.Close();
					m_reader.Dispose();
					m_reader = null;

                    TimeSpan ElapsedTime = (DateTime.Now - TimeIni);
					StDB.Log(LogType.information, StResourceMgr.GetString("Trace.Query.Prefix") + Sql + "\r\n" + "Rows:" + m_dataRows.Count.ToString() + "\r\n" + "Query Time:" + ElapsedTime.TotalMilliseconds.ToString() + "\r\n");

					return m_dataRows.Count;
				}
			}
			catch (Exception e)
			{
                errorMsg = e.Message;
				StDB.Log(LogType.error, e.Message);
				// The error path closes the reader and the query connection before throwing, so
				// the next Query opens a fresh one.
				if (m_reader != null)
					m_reader.Close();
				m_reader = null;
				EndQuery();
				throw new StADOException(m_config, cmd != null ? cmd.CommandText : null, e);
			}
			finally
			{
                // cache commands for updating the SQL monitoring
                if (cmd != null)
                {
                    queryCommands.addDatabaseCommand(fillCmdInfo(cmd.CommandText, affectedRows, errorMsg, cmd));
                }

				// EndQuery may have cleared m_queryConnection on the error path, so the monitor is
				// released only when the object still exists.
				if (m_queryConnection != null)
					Monitor.Exit(m_queryConnection);
			}
			return -1;
		}

		//-------------
		// End Query
		//-------------
		internal void EndQuery()
		{
			// Closes only a separate query connection; when it is shared with m_connection it
			// stays open. The cursor is reset, and the buffered rows are kept.
			if (m_queryConnection == null)
				return;

			try
			{
				Monitor.Enter(m_queryConnection);

				try
				{
					// The inner Exit balances the Enter above, because m_queryConnection is set to
					// null and the finally block then skips its own Exit.
					if (m_queryConnection != m_connection)
                    {
                        if (m_queryConnection != null && m_queryConnection.State != System.Data.ConnectionState.Closed)
                        {
                            m_queryConnection.Close();
                            m_queryConnection.Dispose();
                            Monitor.Exit(m_queryConnection);
                            m_queryConnection = null;
                        }
                    }
				}
				catch (Exception exc) 
				{
					StDB.Log(LogType.error, exc.Message );
				}

				m_pos = -1;
			}
			finally
			{
				if (m_queryConnection != null)
					Monitor.Exit(m_queryConnection);
			}
		}

		//------------
		// Can Retry
		//------------
		public bool CanRetry()
		{
			// retryInterval is compared with Environment.TickCount differences, in milliseconds,
			// and 0 disables throttling. Example: interval 5000 and last tick 1000 give false at
			// 4000 and true at 7000; a negative difference after a tick wrap also allows the
			// retry.
			if (m_config.retryInterval == 0)
				return true;

			if (m_lastTick == -1)
			{
				m_lastTick = Environment.TickCount;
				return true;
			}

			int ticks = Environment.TickCount - m_lastTick;
			if (ticks < 0 || ticks > m_config.retryInterval)
			{
				m_lastTick = Environment.TickCount;
				return true;
			}

			return false;
		}
		
        //----------------------------
		// Open Non Query Connection
        //----------------------------
		internal bool OpenNonQuery()
		{
			// Reuses an open connection. Any other state releases it, drops the cached insert
			// command, and then takes a new one from the pool.
			if (m_connection != null)
			{
				lock(m_connection)
				{
					if (m_connection.State != System.Data.ConnectionState.Open)
					{
						CloseNonQuery();
						DestroyInsertCommand();
						m_connection = null;
					}
					else return true;
				}
			}
			
			try
			{
                // The pool is keyed by the connection string, and this object is registered as its
                // user.
                m_connection = StDBConnectionPool.Open(m_config.connection, this);

				if (m_connection != null)
				{
                    // A connection whose lock cannot be taken within OPEN_NON_QUERY_TIME_OUT gives
                    // false, or ends the process when the watchdog is on.
                    if (!Monitor.TryEnter(m_connection, OPEN_NON_QUERY_TIME_OUT))
                    {
                        // Watch dog
                        if (ENABLE_WATCH_DOG)
                        {
                            StDB.Log(LogType.trace, "Watchdog killed the current process on the OpenNonQuery.");
                            Process.GetCurrentProcess().Kill();
                        }
                        return false;
                    }

				    try
				    {
					    // Each newly obtained connection checks or adjusts the table for the
					    // physical layout before it is used.
					    StDB.EditTable(m_connection, m_config, m_columns, m_types, m_keys, m_indexes);
					    return true;
				    }
				    finally
				    {
					    Monitor.Exit(m_connection);
				    }
                }
			}
			catch(Exception e)
			{
				throw new StADOException(m_config, null, e);
			}
			return false;
		}

        //----------------------
		//  Close Non Query
        //----------------------
		internal void CloseNonQuery()
		{
			// Releases the pooled connection by its connection string. m_connection itself is left
			// set; OpenNonQuery clears it after calling this.
			if (m_connection == null)
				return;

			try
			{
                StDBConnectionPool.Close(m_config.connection);
			}
			catch(Exception e)
			{
				throw new StADOException(m_config, null, e);
			}
		}

		//------------------
		// Open Query
		//------------------
		internal bool OpenQuery()
		{
			// A closed query connection is disposed first, so the checks below see null and open a
			// new one.
			if (m_queryConnection != null)
			{
				lock(m_queryConnection)
				{
					if (m_queryConnection.State == System.Data.ConnectionState.Closed)
					{
						m_queryConnection.Dispose();
						m_queryConnection = null;
					}
				}
			}

			if (m_queryConnection != null)
				return true;

			// Single-connection providers share the non-query connection, which also means
			// EndQuery never closes it.
			if (m_provider.SingleConnection)
			{	// access driver because the server uses less that  2/3 the time of an individual connection
				if (!OpenNonQuery())
					return false;

				m_queryConnection = m_connection;
				return true;
			}
			else
			{
				if (m_queryConnection == null || m_queryConnection.State == System.Data.ConnectionState.Closed)
				{
					if (m_config.connection.Equals(""))
						return false;

					// return connections can try to recover by it own every N seconds
					if (CanRetry() || !m_queryFailed)
					{
						// CanRetry is evaluated first, so each attempt also restarts its interval.
						// After a failure, a new attempt happens only once the interval has
						// passed.
						try
						{
							m_queryConnection = StDB.OpenConnection(m_config);
						}
						catch (Exception e)
						{
							m_queryFailed = true;
							throw e;
						}
						// user connections must also open the non query connection to
						// check that version, schema and required tables exist
                        if (m_queryConnection == null)
                        {
                            // reuse non-query connection if query connection is not available
                            // this whill be already protected using the monitor in the call
                            if (!OpenNonQuery())
                                m_queryFailed = true;

                            // When no separate connection is available, queries fall back to the
                            // non-query connection.
                            m_queryConnection = m_connection;
                        }
                        else
                        {
                            m_queryFailed = false;
                            // The table check on the query connection runs once, and tableExist
                            // records it in the shared config.
                            if (!m_config.tableExist)
                            {
                                StDB.EditTable(m_queryConnection, m_config, m_columns, m_types, m_keys, m_indexes);
                                m_config.tableExist = true;
                            }
                        }
					}
				}

				if (m_queryConnection == null)
					return false;

				return true;
			}
		}

        //---------------------
		// Open New connection
        //---------------------
		public IDbConnection OpenNewConnection()
		{
			// return connections can try to recover by it own every N seconds
			if (!CanRetry())
				return null;

			// Throttled by CanRetry: null is returned while the retry interval is still running.
			return StDB.OpenConnection(m_config, m_provider);
		}

		//--------------------------
		// Connection String
		//--------------------------
		// Returns the connection string
		internal string ConnectionString
		{
			get
			{
				if (m_config != null)
                    return m_config.connection;

				return "";
			}
		}

		//---------
		// Table
		//---------
		internal string Table
		{
			get
			{
				if (m_config != null)
					return m_config.table;

				return "";
			}
		}

		//--------------------------
		// Row Count
		//--------------------------
		internal int RowCount
		{
			get
			{
				if (m_dataRows != null)
					return m_dataRows.Count;

				return 0;
			}
		}

		//--------------------------
		// Column Count
		//--------------------------
		public int ColumnCount
		{
			get
			{
				// Counts physical columns, including _ms and Bias columns, not the caller's column
				// count.
				if (m_columns != null)
					return m_columns.Length;

				return 0;
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			try
			{
				// Any exception from Destroy is swallowed so disposal never throws.
				this.Destroy();
			}
			catch
			{
			}
		}

		#endregion
	}
}
