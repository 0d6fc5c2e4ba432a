/*
 * Maps one configured table onto SQL INSERT, UPDATE, DELETE and SELECT commands for the ADO.NET
 * provider described by StDBProvider. The constructor builds a physical column layout, in which a
 * timestamp may be followed by an integer "_ms" column and a "Bias" column may be appended last,
 * and records in m_colIndexes where each caller-side logical column lands; every command builder
 * goes through that map. Writes run on m_connection, which is shared through a static pool keyed
 * by connection string, while reads run on m_queryConnection, which may be the same object. Query
 * reads the matching rows into m_dataRows, merges rows queued with AddSecQueryRegister and closes
 * the reader; GetNext, GetPrevious, GetAt, MoveTo and UpdateCurrent then work on that cache
 * through m_pos. Each connection object also serves as the Monitor lock for the work done on it.
 */
using System;
using System.Data;
using System.Collections;
using System.Reflection;

namespace StADOSvr.ADO
{
	/// <summary>
	/// Each instance holds the cached rows and cursor of its last query, so a query and the
	/// navigation or UpdateCurrent calls that follow it must use the same instance.
	/// </summary>
	public class StDBConnection
	{
		/// <summary>
		/// Codes up to MAX_VALUE_CRITERIA compare a column with a value and take a parameter; codes
		/// above it are emitted as bare SQL tokens. CreateCriteria and CanAddParameter both split
		/// on this test.
		/// </summary>
		public const int CRITERIA_EQUAL            = 0;
		public const int CRITERIA_NOT_EQUAL        = 1;
		public const int CRITERIA_LIKE             = 2;
		public const int CRITERIA_NOT_LIKE         = 3;
		public const int CRITERIA_LESS             = 4;
		public const int CRITERIA_LESS_EQUAL       = 5;
		public const int CRITERIA_GREATER          = 6;
		public const int CRITERIA_GREATER_EQUAL    = 7;
		/// <summary>
		/// The constructor also uses this value as spare capacity for the lists it builds when
		/// timestamps are split.
		/// </summary>
		public const int MAX_VALUE_CRITERIA        = 10;
		public const int CRITERIA_OR               = 11;
		public const int CRITERIA_AND              = 12;
		public const int CRITERIA_PARENTESIS_OPEN  = 13;
		public const int CRITERIA_PARENTESIS_CLOSE = 14;

		public const int MMS_PROVIDER = 0;
		public const int MMS_DISABLED = 1;
		public const int MMS_ENABLED  = 2;
		public const int MMS_SEPARATE = 3;

		private StDBConfig	m_config;
		private string      m_insertCmd;
		private string []   m_columns;   // column names
		/// <summary>
		/// Example: logical [Time, Value], with Time a timestamp and saveMSec 3, becomes physical
		/// [Time, Time_ms, Value] and m_colIndexes [0, 2]. The extra slot at the end holds Bias's
		/// physical index when saveBias is set.
		/// </summary>
		private int    []   m_colIndexes;  // Type index for each column, necessary if msec is enabled
		private int    []   m_types;   // type of each column
		/// <summary>
		/// A split timestamp key contributes both of its physical columns, and Bias is added as a
		/// key when it is saved. The field stays null when no keys are given.
		/// </summary>
		private int    []   m_keys;    // indexes for keys in m_columns and m_types
		private int    []   m_originalKeys;  // indexes for keys in original col and type
		/// <summary>
		/// Types of the logical columns requested by the last Query, one per value GetRowValues
		/// returns, plus a trailing int when Bias is saved.
		/// </summary>
		private int    []   m_typesQuery; 
		/// <summary>
		/// TickCount of the last attempt CanRetry allowed.
		/// </summary>
		private int			m_lastTick;
		/// <summary>
		/// Cursor into m_dataRows; -1 means before the first row, so the next GetNext returns row
		/// 0.
		/// </summary>
		private int			m_pos;

		/// <summary>
		/// The (string, object) constructor of the provider's parameter type, looked up once by
		/// reflection in CreateNewParam and then reused for all parameters.
		/// </summary>
		ConstructorInfo		m_paramConstructor;
	
		/// <summary>
		/// Cleared whenever the write connection is dropped or an insert fails, so GetInsertCommand
		/// builds it again on the current connection.
		/// </summary>
		private IDbCommand	m_cmdInsert;


		private	StDBProvider	m_provider;
		
		internal const int MAIN        = 0;
		internal const int BACK        = 1;
		internal const int CONNECTIONS = 2; // just for counting
		
		/// <summary>
		/// Connection for inserts, updates and deletes. It may be the same object other instances
		/// with the same connection string use through m_connectionPool, and writes lock on it.
		/// </summary>
		internal	IDbConnection m_connection;
		/// <summary>
		/// Connection for SELECTs; it is m_connection itself when the provider reports
		/// singleConnection or a separate open returns null.
		/// </summary>
		internal	IDbConnection m_queryConnection;		
		/// <summary>
		/// Set when opening the query connection fails; after that OpenQuery tries again only when
		/// CanRetry allows.
		/// </summary>
		internal	bool		  m_queryFailed;

		private IDataReader	m_reader;
		/// <summary>
		/// Rows of the last Query, each an object[] from GetRowValues; navigation reads this cache,
		/// not the database.
		/// </summary>
		private ArrayList	m_dataRows;
		
		public StDBConnection(StDBConfig config, string [] columns, int [] types, int [] keys)
		{	
			// The secondary row queue is created here because AddSecQueryRegister may be called
			// before any query.
			m_dataRows = new ArrayList();
			m_secDataRows = new ArrayList();
			m_config = config;	

			// A saveMSec of 0 defers to the provider's default. The config object is changed in
			// place, so anything else holding the same StDBConfig sees the resolved mode.
			m_provider = StDB.GetProvider(config.connection);
			if (config.saveMSec == 0)
			{
				config.saveMSec = m_provider.saveMSec;
			}
			
			int i;
			ArrayList alColumns, alTypes, alColsExist;
			// One extra m_colIndexes slot is reserved for Bias when saveBias is set.
			int offset = ((config.saveBias) ? 1 : 0);

			if (config.colsExist == null)
			{
				// With no existence flags supplied, every logical column starts as not existing.
				config.colsExist = new bool[columns.Length];
			}

			// Mode 3 stores milliseconds in an int column named after the timestamp plus "_ms",
			// right after it, with colsExist false. m_colIndexes[j] is taken before adding, so it
			// points at the timestamp itself.
			if (config.saveMSec == 3)
			{
				alColumns = new ArrayList(columns.Length+MAX_VALUE_CRITERIA);
				alTypes = new ArrayList(types.Length+MAX_VALUE_CRITERIA);
				alColsExist = new ArrayList(config.colsExist.Length+MAX_VALUE_CRITERIA);
				m_colIndexes = new int[columns.Length+(int)offset];
				for (int j=0; j<columns.Length;j++)
				{
					m_colIndexes[j] = alColumns.Count;
					alColumns.Add(columns[j]);
					alTypes.Add(types[j]);
					alColsExist.Add(config.colsExist[j]);
					if (types[j] == StDBConfig.DT_TIMESTAMP)
					{
						alColumns.Add(columns[j]+"_ms");
						alTypes.Add(StDBConfig.DT_INT);
						alColsExist.Add(false);
					}
				}
			}
			else
			{
				// In every other mode the layout matches the caller's columns one to one.
				alColumns = new ArrayList(columns);
				alTypes = new ArrayList(types);
				alColsExist = new ArrayList(config.colsExist);
				m_colIndexes = new int[columns.Length+(int)offset];
				for (int j=0; j<columns.Length;j++)
				{
					m_colIndexes[j] = j;
				}
			}
			// Bias is always the last physical column, so Query and the key list can find it at
			// m_columns.Length-1.
			if (config.saveBias) // add bias as last column
			{
				m_colIndexes[m_colIndexes.Length-1] = alColumns.Count;
				alColumns.Add("Bias");
				alTypes.Add(StDBConfig.DT_INT);
				alColsExist.Add(false);
			}
			m_columns = new string[alColumns.Count];
			m_types = new int[alTypes.Count];
			// colsExist is replaced with a physical-length array. After construction it is indexed
			// like m_columns, not like the caller's columns.
			config.colsExist = new bool[alColsExist.Count];

			for (i=0; i<alColumns.Count; i++)
			{
				m_types[i] = (int)(alTypes[i]);
				m_columns[i] = (string)(alColumns[i]);
				config.colsExist[i] = (bool)alColsExist[i];
			}
			
			if ( (keys != null) && (keys.Length> 0) )
			{
				ArrayList keysIndex = new ArrayList();
				for (int p=0; p<keys.Length;p++)
				{
					// Keys arrive as logical indexes. Example: keys [0] with column 0 a timestamp
					// in mode 3 and saveBias set gives m_keys [0, 1, last].
					int index = m_colIndexes[keys[p]];
					keysIndex.Add(index);
					if ( (m_types[index] == StDBConfig.DT_TIMESTAMP) && (m_config.saveMSec == 3) ) 
					{
						keysIndex.Add((int)(index+1));
					}
				}
				if (config.saveBias)
				{
					keysIndex.Add((int)(m_columns.Length-1));
				}
				m_keys = new int[keysIndex.Count];
				for (int p=0; p<keysIndex.Count;p++)
				{
					m_keys[p] = (int)keysIndex[p];
				}
				// The caller's logical key array is kept as given; AddSecDataRows compares cached
				// rows with it.
				m_originalKeys = keys;
			}

			try
			{
                // A failed open is only traced, so construction still succeeds; later writes call
                // OpenNonQuery again before they run.
                OpenNonQuery();                
			}
			catch (System.Exception e)
			{
				StDB.Trace(e.Message);
			}

            // Builds and caches the INSERT text for all columns with no values.
            CreateInsertCmd(null);
		}
		
		internal bool IsConnected()
		{
			// Any state other than Closed counts as connected, including intermediate states.
			bool connected = false;
			if (m_connection != null)
			{
				try
				{
					System.Threading.Monitor.Enter(m_connection);
					connected = !(m_connection.State == ConnectionState.Closed);
				}
				finally 
				{
					System.Threading.Monitor.Exit(m_connection);
				}
			}
			return connected;
		}
		
		/// <returns>The name of a column delimited by the provided delimitters</returns>
		internal string GetColumn(int col)
		{
			// col is a physical index; callers holding logical indexes map them through
			// m_colIndexes first. Example: with prefix "[" and suffix "]", Value becomes [Value].
			return (m_provider.columnDelimiterPrefix + m_columns[col] + m_provider.columnDelimiterSuffix);
		}
		/// <returns>The name of a table delimited by the provided delimitters</returns>
		internal string GetTable()
		{
			return (m_provider.tableDelimiterPrefix + m_config.table + m_provider.tableDelimiterSuffix);
		}
		/// <summary>
		/// Creates an insert command without parameters' values. 
		/// </summary>
		internal string CreateInsertCmd(object [] values)
		{
			// i stops at the first null or DBNull value, so it reaches values.Length only when
			// every value is set. In that case the cached all-columns text can be returned.
			int i=0, size;
			if (values != null) 
			{
				size = values.Length;
				for (; i<size; i++)
				{
					if (values[i] == null || values[i] == DBNull.Value)
					{
						break;
					}
				}
			}
			if (m_insertCmd != null && m_insertCmd.Length > 0)
			{
				if (values == null || i >= values.Length)
				{
					return m_insertCmd;
				}
			}
			// Otherwise columns whose value is null are left out of the statement. values is
			// indexed by physical column, so it must be at least as long as m_columns.
			string command = "INSERT INTO " + GetTable() + " (";
			for (int j=0; j<m_columns.Length; j++)
			{
	            if (values == null || (values[j] != null && values[j] != DBNull.Value))
    	        {
					command += (GetColumn(j) + ", ");
				}
			}
			// Removes the ", " left after the last column.
			command = command.TrimEnd(new char [] { ' ', ',' }) + " ) VALUES (";
			int nParam = 0;
			for (int j=0; j<m_types.Length; j++)
			{
	            // Placeholders are numbered consecutively over the included columns only. Example:
	            // values [1, null, 3] gives columns (a, c) with placeholders 0 and 1, the
	            // numbering GetInsertCommand gives the same array.
	            if (values == null || (values[j] != null && values[j] != DBNull.Value))
    	        {
					command += (GetParam(nParam, true) + ", ");
					nParam++;
				}
			}
			command = command.TrimEnd(new char [] { ' ', ',' }) + " )";
			// Only the form that includes every column is cached, because its text does not depend
			// on the values.
			if (values == null)
			{
				m_insertCmd = command;
			}
			return command;
		}
		
		private string GetParam(int nParam, bool usePrefix)
		{
			// Placeholder text is valueString, then the number when valueAddNumber is set, with
			// valueStringPrefix only in SQL text. Example: "p" with prefix "@" gives "@p2" in SQL
			// and "p2" as the parameter name, so both match for the same nParam.
			string val = m_provider.valueString;
			if (m_provider.valueAddNumber)
			{
				val += nParam;
			}
			if (usePrefix)
			{	
				return (m_provider.valueStringPrefix + val);
			}
			return val;
		}
		
		/// <summary>
		/// Creates an update command without parameters' values. This will be used for 
		/// efficient updates
		/// </summary>
		/// <param name="cols">
		/// Indexes of columns that will be updated
		/// </param>
		internal string CreateUpdateCmd(int [] cols, object [] values)
		{
			// cols holds logical indexes matched by position with values. A null value becomes
			// =NULL and takes no placeholder. A split timestamp takes two placeholders, so cols
			// [Time, Value] gives Time=p0, Time_ms=p1, Value=p2. FillValues with singleMs true
			// adds parameters in this order.
			string command = "UPDATE " + GetTable() + " SET ";			
			int nParam = 0;
			for (int i=0; i<cols.Length; i++)
			{
				int index = m_colIndexes[cols[i]];
				if (values[i] == null || values[i] == DBNull.Value)
				{
					command += (GetColumn(index) + "=NULL, ");
					continue;
				}
				command += (GetColumn(index) + "=" + GetParam(nParam, true) + ", ");
				if (m_config.saveMSec == 3 && m_types[index] == StDBConfig.DT_TIMESTAMP)
				{
					nParam++;
					command += (GetColumn(index+1) + "=" + GetParam(nParam, true) + ", ");
				}
				nParam++;
			}
			command = command.TrimEnd(new char [] { ' ', ',' });			
			return command;
		}
		
		/// <summary>
		/// Creates a delete command
		/// </summary>
		internal string CreateDeleteCmd()
		{		
			// Delete appends the WHERE clause; with no criteria, CreateCriteria returns "" and
			// every row is deleted.
			string command = "DELETE FROM " + GetTable();
			return command;
		}
		
		/// <returns>The new parameter</returns>
		private IDbDataParameter CreateNewParam(int index, object val, IDbCommand cmd)
		{
			IDbDataParameter param = null;
			try 
			{
				// The parameter from CreateParameter only reveals the provider's type; it is never
				// added to cmd. Later calls go straight to the cached constructor.
				if (m_paramConstructor == null)
				{
					param = cmd.CreateParameter();
					m_paramConstructor = param.GetType().GetConstructor(new Type[]{ typeof(string), typeof(object) });
				}
				// The name is the unprefixed placeholder for index, so it matches GetParam(index,
				// true) in the SQL text.
				return (IDbDataParameter)m_paramConstructor.Invoke(new object[] { GetParam(index, false), val});
			} 
			catch (System.Exception e)
			{
				// On failure the reason is traced and null is returned.
				StDB.Trace(e.Message);
			}
			return null;
		}
		
		/// <summary>
		/// Insert parameters, reused between inserts while the insert command is kept
		/// </summary>
		private System.Collections.ArrayList m_InsertParameters;

		/// <returns>An insert command created preparing all parameters</returns> 
		private IDbCommand GetInsertCommand(object [] values)
		{
			// Memory optimization
			if (m_cmdInsert == null || m_InsertParameters == null)
			{
				// A new command is built only when none is cached, for example after OpenNonQuery
				// reconnected or an insert failed.
				m_cmdInsert = m_connection.CreateCommand();
				
				int size = values.Length;
				// Allocate Parameters' array
				if (m_InsertParameters == null)
				{
					// Parameters are indexed by physical column, one per entry of the first values
					// array handled here.
					m_InsertParameters = new ArrayList(size);
				}
				else
				{
					m_InsertParameters.Clear();
				}
				// Values
				int intVal = 0;
				double doubleVal = 0;
				string stringVal = " ";
				DateTime dtVal = new DateTime(2000, 10, 20, 10, 10, 10);
				bool	 boolVal = false;

				for (int i = 0; i < size; i++)
				{
					// add command params with default values
					switch (m_types[i])
					{
						case StDBConfig.DT_INT:
							m_InsertParameters.Add(CreateNewParam(i, intVal, m_cmdInsert));
							break;
						case StDBConfig.DT_STRING:
							m_InsertParameters.Add(CreateNewParam(i, stringVal, m_cmdInsert));
							break;
						case StDBConfig.DT_DOUBLE:
							m_InsertParameters.Add(CreateNewParam(i, doubleVal, m_cmdInsert));
							break;
						case StDBConfig.DT_BOOLEAN:
							m_InsertParameters.Add(CreateNewParam(i, boolVal, m_cmdInsert));
							break;
						case StDBConfig.DT_TIMESTAMP:
							m_InsertParameters.Add(CreateNewParam(i, dtVal, m_cmdInsert));
							break;
						default:
							break;
					}
				}
			}
			// update command values
			m_cmdInsert.Parameters.Clear();
			int nParam = 0;
			for (int i = 0; i < values.Length; i++)
			{
				if (values[i] != null && values[i] != DBNull.Value)
				{
					IDbDataParameter param = (IDbDataParameter)m_InsertParameters[i];
					param.Value = values[i];
					param.ParameterName = GetParam(nParam, false);
					m_cmdInsert.Parameters.Add(param);
					nParam++;
				}
			}

			return m_cmdInsert;
		}

		/// <returns>
		/// Creates the arrays of values to save as parameters, splitting timestamps 
		/// if it is only defined as single registers
		/// </returns>
		private object [] GetSaveValues(object [] values)
		{
			// Expands logical values to physical ones. i walks values while j walks m_types, and a
			// timestamp adds one or two entries from GetTimeStamp. With SAVE_TIMESTAMP_ONLY the
			// array passes through unchanged.
			if (m_config.saveMSec != StDBConfig.SAVE_TIMESTAMP_ONLY)
			{
				ArrayList paramsVal = new ArrayList(values.Length+2);
				int length = values.Length;
				// Without saveBias, the last entry of values is not copied.
				if (!m_config.saveBias)
				{
					length--;
				}
				for (int i=0, j=0; i<length; i++)
				{
					if (m_types[j] == StDBConfig.DT_TIMESTAMP)
					{
						object [] valuesTimeStamps = GetTimeStamp(values[i]);
						for (int p=0; p<valuesTimeStamps.Length; p++)
						{
							paramsVal.Add(valuesTimeStamps[p]);
							j++;
						}
						
					}
					else
					{
						paramsVal.Add(values[i]);
						j++;
					}
				}
				return paramsVal.ToArray();
 			}
			return values;
		}
		
		/// <returns>
		/// Creates the arrays of values to save as parameters, splitting timestamps 
		/// if it is only defined as single registers
		/// </returns>
		private object [] GetValues(object [] values, int [] cols, int [] criterias)
		{
			// Expands values given for logical cols. Entries whose criterion is a connector are
			// skipped through CanAddParameter. Example: separated mode, cols [Time, Value] gives
			// [Time in whole seconds, its ms, Value].
			if (m_config.saveMSec != StDBConfig.SAVE_TIMESTAMP_ONLY)
			{
				ArrayList paramsVal = new ArrayList(values.Length+2);
				int size = values.Length;
				for (int i=0; i<size; i++)
				{
					if (CanAddParameter(criterias, (int)i))
					{
						if (m_types[m_colIndexes[cols[i]]] == StDBConfig.DT_TIMESTAMP)
						{
							object [] valuesTimeStamps = GetTimeStamp(values[i]);
							for (int p=0; p<valuesTimeStamps.Length; p++)
							{
								paramsVal.Add(valuesTimeStamps[p]);
							}
						
						}
						else
						{
							paramsVal.Add(values[i]);
						}
					}
				}
				return paramsVal.ToArray();
			}
			return values;
		}
		
		/// <returns>True if registers was added</returns>
		internal bool AddRegister(object [] values)
		{
			// Makes sure a pooled write connection is open, reopening it if needed, before taking
			// its lock.
			if (!OpenNonQuery())
			{
				return false;
			}
			bool added = false;
			object [] valuesAux = null;
			IDbCommand command = null;
			try
			{
				System.Threading.Monitor.Enter(m_connection);
				if (m_connection.State != ConnectionState.Closed)
				{
					// Parameters are set from the expanded array before the SQL text is derived
					// from it, so both leave out the same null columns and use the same numbering.
					valuesAux = GetSaveValues(values);
					command = GetInsertCommand(valuesAux);
					command.CommandText = CreateInsertCmd(valuesAux);
					// The text and its parameters are built on the same call, so the SQL
					// placeholders and the parameter names always match.
					command.ExecuteNonQuery();
					added = true;
				}
			}
			catch (System.Exception e)
			{
				// Trace the parameters to find the one causing the error
				for (int p=0; command != null && p<command.Parameters.Count; p++)
				{
					// Each parameter's runtime type, name, value and value length are traced.
					IDbDataParameter param = (IDbDataParameter)(command.Parameters[p]);
					StDB.Trace(param.Value.GetType().FullName);
					StDB.Trace(param.ToString() + ":" + param.Value.ToString() + ", " + param.Value.ToString().Length);
				}
				// Whole insert must be deleted so we destroy references
				// Delete instructions
				m_cmdInsert = null;
				m_connection.Close();
				// throw
				throw (new StADOException(m_config, (command != null) ? command.CommandText : null, e));
			}
			finally
			{
				System.Threading.Monitor.Exit(m_connection);
			}
			return added;
		}

		/// <summary>
		/// Destroys the object including connection with database
		/// </summary>
		internal void Destroy()
		{
			try 
			{
				// The order is: end the query, which closes a separate query connection, then
				// release this instance's share of the pooled write connection. Errors are only
				// traced.
				EndQuery();
				CloseNonQuery();
				m_cmdInsert = null;
			} 
			catch (System.Exception e)
			{
				StDB.Trace(e.Message);
			}
		}
		
		// Function to check if the query is valid
		private bool IsValidQuery()
		{
			return IsValidQuery(false);
		}
		
		// Function to check if the query is valid
		private bool IsValidQuery(bool onlyRows)
		{
			// With onlyRows only cached rows count; otherwise an open reader also counts. Query
			// closes its reader before returning, so an empty result counts as no query.
			if (onlyRows)
			{
				if (m_dataRows.Count == 0)
				{
					return false;				
				}
			}
			else if (m_reader == null && m_dataRows.Count == 0)
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// col is a reader ordinal; DBNull becomes null, and with no open reader the result is
		/// null.
		/// </summary>
		private object GetColValue(int col)
		{
			if (m_reader != null)
			{
				if (m_reader.IsDBNull(col))
				{
					return null;
				}
				return m_reader.GetValue(col);
			}
			return null;
		}
		private object GetUnifiedTimeStamp(object time, object ms)
		{
			// Rebuilds a timestamp from its whole-second value and its separate milliseconds, for
			// example 12:30:05 and 250 give 12:30:05.250. A null ms gives 0, and a TimeSpan keeps
			// hours, minutes and seconds but not days.
			int msec = 0;
			if (ms != null)
			{
				msec = Convert.ToInt32(ms);
			}
			if (time is TimeSpan)
			{
				TimeSpan span = (TimeSpan)time;
				return new TimeSpan(0, span.Hours, span.Minutes, span.Seconds, msec);
			}
			DateTime dt = Convert.ToDateTime(time);
			return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, msec);
		}
		
		/// <summary>
		/// Gets values from the current row
		/// </summary>	
		internal object [] GetRowValues()
		{
			// values has one slot per requested logical column, while nCol walks the reader's
			// ordinals. Example: requested [Time, Value], Time split: ordinals 0 and 1 fill
			// values[0], ordinal 2 fills values[1].
			object [] values = new object[m_typesQuery.Length];
			int nCol = 0;
			int size = m_typesQuery.Length;
			for (int i=0; i<size; i++)
			{
				int col = nCol;
				try 
				{
					values[i] = GetColValue(nCol);
					if (values[i] == null)
					{
						// Take timestamps into careful consideration if msec are saved separated
						if (m_config.saveMSec == StDBConfig.SAVE_TIMESTAMP_SEPARATED && m_typesQuery[i] == StDBConfig.DT_TIMESTAMP)
						{
							nCol+=2;
						}
						else
						{
							nCol+=1;
						}
						continue;
					}
					switch (m_typesQuery[i])
					{
						// Booleans come back as ints.
						case StDBConfig.DT_BOOLEAN:
						case StDBConfig.DT_INT:
							values[i] = Convert.ToInt32(values[i]);
							break;
						case StDBConfig.DT_DOUBLE:
							values[i] = Convert.ToDouble(values[i]);
							break;
						case StDBConfig.DT_STRING:
							values[i] = values[i].ToString();
							break;
						case StDBConfig.DT_TIMESTAMP:
							if (m_config.saveMSec != StDBConfig.SAVE_TIMESTAMP_SEPARATED)
							{
								// Outside separated mode a TimeSpan, such as a time-of-day column,
								// is kept as it is.
								if (!(values[i] is TimeSpan))
								{
									values[i] = Convert.ToDateTime(values[i]);
								}
							}
							else
							{
								nCol++;
								values[i] = GetUnifiedTimeStamp(values[i], GetColValue(nCol));
							}
							break;
					}
					nCol++;
				} 
				catch (System.Exception e)
				{
					// The ordinal is recomputed from col, so a failed conversion does not shift
					// later columns. A default for the type is stored and the error is traced.
					nCol = col + ((m_config.saveMSec == StDBConfig.SAVE_TIMESTAMP_SEPARATED && m_typesQuery[i] == StDBConfig.DT_TIMESTAMP) ? 2 : 1);
					switch (m_typesQuery[i])
					{
						case StDBConfig.DT_BOOLEAN:
						case StDBConfig.DT_INT:
							values[i] = 0;
							break;
						case StDBConfig.DT_DOUBLE:
							values[i] = 0;
							break;
						case StDBConfig.DT_STRING:
							values[i] = 0;
							break;
						case StDBConfig.DT_TIMESTAMP:
							values[i] = new DateTime(1900, 1, 1);
							break;
					}
                    StDB.Trace(e.Message);
				}
			}
			return values;
		}
		
		/// <summary>
		/// Gets data and advances until there is no more registers
		/// </summary>
		/// <returns>
		/// Each element is an object, even timestamps and boolean (saved as integers)
		/// </returns>
		internal object [] GetNext()
		{
			// After Query the reader is closed, so this moves m_pos through the cached rows.
			// Passing the end leaves m_pos at Count, so a following GetPrevious returns the last
			// row.
			if (!IsValidQuery())
			{
				return null;
			}

			if (m_reader != null)
			{
				if (!m_reader.Read())
				{
					return null;
				}
			}
            if (m_dataRows.Count > 0)
            { 
                m_pos++;
                if (m_dataRows.Count <= m_pos || m_pos < 0)
                {
                    return null;
                }
            }

			if (m_reader != null)
			{
				// Only reached while a reader is open; it reads the live row and leaves m_pos
				// unchanged.
				return GetRowValues();
			}
			return (object [])m_dataRows[m_pos];
		}

        /// <summary>
        /// Rows queued by AddSecQueryRegister; the next Query merges them into its result by key
        /// and then empties the queue.
        /// </summary>
        ArrayList m_secDataRows;
        internal void AddSecQueryRegister(object [] values)
        {
            m_secDataRows.Add(values);
        }

		/// <summary>
		/// Gets previous data and retreats until there is no more registers
		/// </summary>
		/// <returns>
		/// Each element is an object, even timestamps and boolean (saved as integers)
		/// </returns>
		internal object [] GetPrevious()
		{
			if (!IsValidQuery(true))
			{
				return null;
			}

			// Stepping before row 0 returns null, and the next GetNext starts again from the
			// beginning.
			m_pos--;
			if (m_pos < 0)
			{
				return null;
			}
			return (object [])m_dataRows[m_pos];
		}
		
		/// <summary>
		/// Gets the value at the position indicated, position index starts at zero.
		/// </summary>
		/// <returns>
		/// Each element is an object, even timestamps and boolean (saved as integers)
		/// </returns>
		internal object [] GetAt(int pos)
		{
			if (!IsValidQuery(true))
			{
				return null;
			}
			// Reads by absolute index and leaves m_pos unchanged.
			if (pos < 0 || pos >= m_dataRows.Count)
			{
				return null;
			}
			return (object [])m_dataRows[pos];
		}
		
		/// <summary>
		/// Retreats or advances until a  desired position, position index starts at zero.
		/// </summary>
		/// <returns>
		/// True if the position was set
		/// </returns>
		internal bool MoveTo(int pos)
		{
			if (!IsValidQuery(true))
			{
				return false;
			}
			// -1 and Count are allowed, the positions just outside the rows. Example: with 5 rows,
			// MoveTo(5) followed by GetPrevious returns row 4, and MoveTo(-1) followed by GetNext
			// returns row 0.
			if (pos < -1 || pos > m_dataRows.Count)
			{
				return false;
			}
			m_pos = pos;
			return true;
		}

		/// <returns>The WHERE clause with parameter placeholders for the provided values</returns>
		internal string CreateCriteria(int offset, int [] criterias, int [] criteriaCols, object [] values)
		{	
			// criterias, criteriaCols and values are parallel arrays; connector codes emit only
			// their token, so callers place AND/OR between comparisons. offset is the first
			// placeholder number. Example: [EQUAL, AND, GREATER] on [a, -, b] with offset 2 gives
			// WHERE a = p2 AND b > p3.
			try 
			{
				if (criterias == null)
				{
					return "";
				}
				string secCommand = "";
				string sqlOp = null;
				int    index = (int)offset;
				int    nCol;
				for (int i=0; i<criterias.Length; i++)
				{
					nCol = 0;
					if (criterias[i] <= MAX_VALUE_CRITERIA)
					{
						nCol = m_colIndexes[criteriaCols[i]];
                        if (m_config.saveMSec == StDBConfig.SAVE_TIMESTAMP_SEPARATED && m_types[nCol] == StDBConfig.DT_TIMESTAMP)
                        {
							// A split timestamp becomes a three-placeholder expression; a null
							// value gives IS NULL tests and uses no placeholders.
							secCommand += " " + GetSeparateMSecCriteria(criterias[i], nCol, index, values[i]);
							if (values[i] != null && values[i] != DBNull.Value)
							{
								index+=3;
							}
							continue;
						}
					}
					// A null value turns = and <> into IS NULL and IS NOT NULL with no
					// placeholder. Any other comparison with a null value adds nothing.
					if (values[i] == null || values[i] == DBNull.Value)
					{
						if (criterias[i] <= MAX_VALUE_CRITERIA)
						{
							switch (criterias[i])
							{
								case CRITERIA_EQUAL:
									secCommand += (" " + GetColumn(nCol) + " IS NULL");
									break;
								case CRITERIA_NOT_EQUAL:
									secCommand += (" " + GetColumn(nCol) + " IS NOT NULL");
									break;
							}
							continue;
						}
					}
					switch (criterias[i])
					{
						case CRITERIA_EQUAL:
							sqlOp = "=";
							break;
						case CRITERIA_NOT_EQUAL:
							sqlOp = "<>";
							break;
						case CRITERIA_LIKE:
							sqlOp = "LIKE";
							break;
						case CRITERIA_GREATER:
							sqlOp = ">";
							break;
						case CRITERIA_GREATER_EQUAL:
							sqlOp = ">=";
							break;
						case CRITERIA_LESS:
							sqlOp = "<";
							break;
						case CRITERIA_LESS_EQUAL:
							sqlOp = "<=";
							break;
						case CRITERIA_OR:
							sqlOp = "OR";
							break;
						case CRITERIA_AND:
							sqlOp = "AND";
							break;
						case CRITERIA_PARENTESIS_OPEN:
							sqlOp = "(";
							break;
						case CRITERIA_PARENTESIS_CLOSE:
							sqlOp = ")";
							break;
						default:
							sqlOp = " operation error ";
							break;
					}
					if (criterias[i] <= MAX_VALUE_CRITERIA)
					{
						secCommand += (" " + GetColumn(nCol) + " " + sqlOp);
						secCommand += (" " + GetParam(index, true));
						index++;
					}
					else
					{
						secCommand += (" " + sqlOp);
					}
				}
				if (secCommand.Length > 0)
				{
					return " WHERE " + secCommand.TrimEnd(new char [] { ',', ' '});
				}
				return "";
			}
			catch (System.Exception e)
			{
				StDB.Trace(e.Message);
				throw e;
			}
		}

		/// <summary>
		/// Compares seconds column col and ms column col+1 against placeholders param to param+2,
		/// which FillValues fills with the seconds value, the seconds value again, and the ms.
		/// Example for &gt;: (t &gt; p0 OR (t = p1 AND t_ms &gt; p2)), so a tie on seconds is
		/// decided by milliseconds. For &gt;=, only the ms test uses &gt;=.
		/// </summary>
		private string GetSeparateMSecCriteria(int criteria, int col, int param, object val)
		{
			string op;
			string afterOp;
			string op2;
			string res;

			if (val == null || val == DBNull.Value)
			{
				switch(criteria)
				{
					case StDBConnection.CRITERIA_EQUAL:
						return GetColumn(col) + " IS NULL" + " AND " + GetColumn(col+1) + " IS NULL"; 
					case StDBConnection.CRITERIA_NOT_EQUAL:
						return "(" + GetColumn(col) + " IS NOT NULL" + " OR " + GetColumn(col+1) + " IS NOT NULL)"; 
					default:
						// Null may only be compared for equality or inequality.
						throw new StADOException(m_config, null, null, "(null) value cannot be used with this operator");
				}
			}
			else
			{
				afterOp = "OR";
				switch (criteria)
				{
					case CRITERIA_EQUAL:
						op="=";
						op2="=";
						// For equality both parts must match, so AND joins them instead of OR.
						afterOp = "AND";
						break;
					case CRITERIA_NOT_EQUAL:
						op="<>";
						op2="<>";
						afterOp = "OR";
						break;
					case CRITERIA_GREATER:
						op=">";
						op2=">";
						break;
					case CRITERIA_GREATER_EQUAL:
						op=">";
						op2=">=";
						break;
					case CRITERIA_LESS:
						op="<";
						op2="<";
						break;
					case CRITERIA_LESS_EQUAL:
						op="<";
						op2="<=";
						break;
					default:
						op=" operation error ";
						op2=" operation error ";
						break;
				}
			}
			res = "";
			return res + "( " + GetColumn(col) + " " + op + " " + GetParam(param, true) + " " + afterOp +
				   " ( " + GetColumn(col) + " = " + GetParam(param+1, true) + " AND " + GetColumn(col+1) + " " + op2 + " " + GetParam(param+2, true) + "))"; 
		}

		/// <summary>
		/// Used to know if a parameter can be added, this is used for insert and criterias
		/// unnecesary params will not be built
		/// </summary>
		private bool CanAddParameter(int [] criterias, int index)
		{	
			// A null criterias marks every entry as a value, as for SET columns; otherwise
			// connectors carry no value.
			if (criterias == null)
			{
				return true;
			}
			if (criterias[index] <= MAX_VALUE_CRITERIA)
			{
				return true;
			}
			return false;
		}
		
		
		/// <returns>Next param index</returns>
		internal int FillValues(int offset, IDbCommand cmd, int [] cols, object [] values, int [] criterias)
		{
			return FillValues(offset, cmd, cols, values, criterias, false);
		}

		/// <returns>Next param index</returns>
		internal int FillValues(int offset, IDbCommand cmd, int [] cols, object [] values, int [] criterias, bool singleMs)
		{
			// Adds parameters in the order CreateCriteria or CreateUpdateCmd numbered the
			// placeholders, starting at offset. It returns how many were added, which Update uses
			// as the offset for the criteria. i walks the expanded values while j walks cols.
			if (values == null)
			{
				return 0;
			}
				int index = offset;
			object [] valuesAux = GetValues(values, cols, criterias);		
			int i = 0;
			if (m_config.saveMSec == StDBConfig.SAVE_TIMESTAMP_SEPARATED)
			{
				for (int j=0; j<cols.Length; j++)
				{
					if (CanAddParameter(criterias, j))
					{
						if (valuesAux[i] != null && valuesAux[i] != DBNull.Value)
						{
							cmd.Parameters.Add(CreateNewParam(index++, valuesAux[i], cmd));
							if (m_types[m_colIndexes[cols[j]]] == StDBConfig.DT_TIMESTAMP)
							{
								// For criteria the seconds value is added twice to fill both
								// seconds placeholders of GetSeparateMSecCriteria. singleMs adds
								// it once, matching the SET form.
								if (!singleMs)
								{
									cmd.Parameters.Add(CreateNewParam(index++, valuesAux[i], cmd));
								}
								i++;
								cmd.Parameters.Add(CreateNewParam(index++, valuesAux[i], cmd));
							}
						}
						else if (m_types[m_colIndexes[cols[j]]] == StDBConfig.DT_TIMESTAMP)
						{
							i++;
						}
						i++;
					}
				}
			}
			else
			{
				for (int j=0; j<cols.Length; j++)
				{
					if (CanAddParameter(criterias, j))
					{
						if (valuesAux[i] != null && valuesAux[i] != DBNull.Value)
						{
							cmd.Parameters.Add(CreateNewParam(index, valuesAux[i], cmd));
							index++;
						}
						i++;
					}
				}
			}
			return (int)(index-offset);
		}

		/// <summary>
		/// This function updates the current row with the array of column names and values
		/// </summary>
		/// <returns>Count of the lines updated</returns>
		internal int Update(int [] cols, object [] values, int [] criterias, int [] criteriaCols, object [] criteriaValues)
		{
			if (!OpenNonQuery())
			{
				// -1 means no usable connection; otherwise the result is the row count
				// ExecuteNonQuery reports.
				return -1;
			}	
			IDbCommand command = null;
			try 
			{
				System.Threading.Monitor.Enter(m_connection);
				if (m_connection.State != ConnectionState.Closed)
				{
					command = m_connection.CreateCommand();
					// SET placeholders are numbered from 0 and the criteria continue from
					// nextParam, so no two parameters share a name.
					string commandTxt = CreateUpdateCmd(cols, values);
					int nextParam = FillValues(0, command, cols, values, null, true);
					commandTxt += CreateCriteria(nextParam, criterias, criteriaCols, criteriaValues);
					FillValues(nextParam, command, criteriaCols, criteriaValues, criterias);
					command.CommandText = commandTxt;
					return command.ExecuteNonQuery();
				}
				return -1;
			}
			catch (Exception e) 
			{
				throw new StADOException(m_config, (command != null) ? command.CommandText : null, e);
			}
			finally
			{
				System.Threading.Monitor.Exit(m_connection);
			}
		}		

		/// <summary>
		/// This function deletes the rows that meet the criteria
		/// </summary>
		/// <returns>Count of the lines deleted</returns>
		internal int Delete(int [] criterias, int [] criteriaCols, object [] criteriaValues)
		{
			if (!OpenNonQuery())
			{
				// Returns -1 without a connection; failures are traced with the SQL and rethrown
				// wrapped.
				return -1;
			}	
			IDbCommand command = null;
			try
			{
				System.Threading.Monitor.Enter(m_connection);
				if (m_connection.State != ConnectionState.Closed)
				{
					command = m_connection.CreateCommand();
					string commandTxt = CreateDeleteCmd();
					commandTxt += CreateCriteria(0, criterias, criteriaCols, criteriaValues);
					FillValues(0, command, criteriaCols, criteriaValues, criterias);
					command.CommandText = commandTxt;
					return command.ExecuteNonQuery();
				}
				return -1;
			}
			catch (Exception e) 
			{
				if (command != null)
				{
					StDB.Trace(e.Message + "[" + command.CommandText + "]");
				}
				else
				{
					StDB.Trace(e.Message);
				}
				throw new StADOException(m_config, (command != null) ? command.CommandText : null, e);
			} 
			finally
			{
				System.Threading.Monitor.Exit(m_connection);
			}
		}

		/// <summary>
		/// Returns the current position, -1 if no query is open
		/// </summary>
		internal int GetCurrentPos()
		{
			// Reports -1 when no query result is cached.
			if (!IsValidQuery())
			{
				return -1;
			}
			return m_pos;
		}

		/// <summary>
		/// Returns the timestamp values splitted and parsed
		/// </summary>
		private object [] GetTimeStamp(object timeStamp)
		{
			// SAVE_TIMESTAMP_ONLY returns the value unchanged. Separated mode returns the value
			// cut to whole seconds plus its ms as an int, and other modes only the cut value.
			// Example: 10:15:30.456 in separated mode gives [10:15:30, 456]. A null value gives
			// DBNull in each slot, and a TimeSpan also loses its days.
			object [] timeStampResult;
			int saveMSec = m_config.saveMSec;
			if (saveMSec == StDBConfig.SAVE_TIMESTAMP_SEPARATED)
			{
				timeStampResult = new object[2]; // DATETIME, MSec
			}
			else 
			{
				timeStampResult = new object[1]; // DATETIME
				if (saveMSec == StDBConfig.SAVE_TIMESTAMP_ONLY)
				{
					timeStampResult[0] = timeStamp;
					return timeStampResult;
				}
			}
			if (timeStamp == null || timeStamp == DBNull.Value)
			{
				timeStampResult[0] = DBNull.Value;
				if (timeStampResult.Length > 1)
				{
					timeStampResult[1] = DBNull.Value;
				}
				return timeStampResult;
			}
			if (timeStamp is DateTime)
			{
				DateTime tim = (DateTime)timeStamp;
				DateTime clearTime = new DateTime(tim.Year, tim.Month, tim.Day, tim.Hour, tim.Minute, tim.Second);
				timeStampResult[0] = clearTime;
				// It could be TimeStamp
				if (saveMSec == StDBConfig.SAVE_TIMESTAMP_SEPARATED)
				{
					int milliseconds = tim.Millisecond;
					timeStampResult[1] = milliseconds;
				}
			}
			else if(timeStamp is TimeSpan)
			{
				TimeSpan tim = (TimeSpan)timeStamp;
				TimeSpan clearTime = new TimeSpan(tim.Hours, tim.Minutes, tim.Seconds);
				timeStampResult[0] = clearTime;
				if (saveMSec == StDBConfig.SAVE_TIMESTAMP_SEPARATED)
				{
					int milliseconds = tim.Milliseconds;
					timeStampResult[1] = milliseconds;
				}
			}
			return timeStampResult;
		}

		/// <summary>
		/// This function updates the current position the array of column names and values
		/// </summary>
		/// <returns>True if any line was updated</returns>

		internal bool UpdateCurrent(int [] cols, object [] values)
		{
			// Finds the database row for the cached row at m_pos by matching every column with
			// equality criteria joined by AND. Only when the database reports a change are the new
			// values written into that same cached array.
			try 
			{
				if (!IsValidQuery())
				{
					return false;
				}
				if (m_pos < 0 || m_pos >= m_dataRows.Count)
				{
					return false;
				}

				object [] row = (object [])m_dataRows[m_pos]; // NOTE: Do not use GetCurrent, we need the same reference				

				// array lengths are almost the same, but an empty col will be automatically used
				int length = m_colIndexes.Length*2-1;
				int [] criterias = new int[length];
				int [] criteriaCols = new int[length];
				object [] criteriaValues = new object[length];
				int k;
				for (k=0; k<length; k++)
				{
					// use empty cols as and column for criteria
					if (k%2 == 0)
					{
						int index =(int)((k+1)/2);
						criterias[k] = CRITERIA_EQUAL;
						criteriaValues[k] = row[index];
						criteriaCols[k] = index;
					}
					else
					{
						criterias[k] = CRITERIA_AND;
						criteriaValues[k] = null;
						criteriaCols[k] = -1;
					}
				}
				int updated = Update(cols, values, criterias, criteriaCols, criteriaValues);
				if (updated > 0)
				{
					for (k=0; k<cols.Length; k++)
					{
						// The cached row is indexed by the caller's logical column numbers.
						row[cols[(int)k]] = values[k];
					}
				}
				if (updated <= 0)
				{
					return false;
				}
				return true;
			}
			catch (System.Exception e)
			{
				throw new StADOException(m_config, null, e);
			}
		}

		/// <summary>
		/// Fills the rows randomly 
		/// </summary>
		/// <param name="top"></param>
		private void FillRandomData(int top)
		{
			m_dataRows.Clear();
			// The cap is top when 0 < top < ST_MAX_RET_ROWS; otherwise it is ST_MAX_RET_ROWS.
			int size = ((top>0 && top<StDB.ST_MAX_RET_ROWS) ? top : StDB.ST_MAX_RET_ROWS);
			while(m_reader.Read() && m_dataRows.Count < size)
			{
				m_dataRows.Add(GetRowValues());
			}
		}



		/// <summary>
		/// Queued rows are merged in three steps: sort by m_originalKeys with no order columns,
		/// binary-search each queued row and insert it where it is missing, then sort again by the
		/// requested order. ~pos is the insertion point a negative BinarySearch returns. A queued
		/// row that compares equal to one already present is not added.
		/// </summary>
		private void AddSecDataRows(int [] orderCols, bool [] ascOrder)
		{
			// Fast algorithm for already ordered rows
			if (m_secDataRows.Count > 0)
			{
				RegisterComparer comparer = new RegisterComparer(m_originalKeys, null, null);
				m_dataRows.Sort(comparer);
				for(int i=0, size=m_secDataRows.Count; i<size; i++)
				{
					// searches first without the order and only keys
					int pos = m_dataRows.BinarySearch(0, m_dataRows.Count, m_secDataRows[i], comparer);
					if (pos < 0)
					{
						m_dataRows.Insert(~pos, m_secDataRows[i]);
					}
				}
				// need to reuse comparer so we create new
				comparer = new RegisterComparer(m_originalKeys, orderCols, ascOrder);
				m_dataRows.Sort(comparer);
				m_secDataRows.Clear();
			}
		}

		/// <summary>
		/// Performs a query to the database
		/// </summary>
		/// <returns>Count of rows read, -1 on failure</returns>
		internal int Query(int [] cols, int [] criterias, int [] criteriaCols, object [] criteriaValues, int [] orderCols, bool [] ascOrder, int top, int flags, string condition)
		{
			// Allways end before new query was opened
			EndQuery(false);

			// Earlier results were dropped with the query connection left open; -1 here means no
			// query connection could be opened.
			if (!OpenQuery())
			{
				return -1;
			}
			IDbCommand command = null;			
			try 
			{
				System.Threading.Monitor.Enter(m_queryConnection);
				if (m_queryConnection.State != ConnectionState.Closed)
				{						
					string columnsArray = "";
					string orderBy = "";
					int size, index;
					// Create columns array, append timestamp column
					if (m_config.saveBias)
					{
						// m_typesQuery gets one entry per requested logical column and a trailing
						// int for Bias, matching what GetRowValues returns.
						m_typesQuery = new int[cols.Length+1];
						m_typesQuery[cols.Length] = StDBConfig.DT_INT;
					}
					else
					{
						m_typesQuery = new int[cols.Length];
					}

					columnsArray = "";
                            // Saving timestamps splitted we send twice cols to the db
                            if (m_config.saveMSec == StDBConfig.SAVE_TIMESTAMP_SEPARATED)
                            {
                                // Each split timestamp selects its _ms column right after it,
                                // which GetRowValues reads by advancing two ordinals.
                                for (int i=0, nCol=0, size1=cols.Length; i<size1; i++)
                                {
                                    index = m_colIndexes[cols[i]];
                                    m_typesQuery[nCol] = m_types[index];
                                    // Getting all columns sequentially
                                    columnsArray += (GetColumn(index) + ", ");
                                    nCol++;
                                    if (m_types[index] == StDBConfig.DT_TIMESTAMP)
                                    {
                                        columnsArray += (GetColumn(index+1) + ", ");
                                    }

                                }
                            }
                            else
                            {
                                for (int i=0, size2=cols.Length; i<size2; i++)
                                {
						        m_typesQuery[i] = m_types[cols[i]];
						        columnsArray += (GetColumn(cols[i]) + ", ");
                                }
                            }
					// Always last we get the updated column
					if (m_config.saveBias)
					{
						// Bias is always selected last, matching the last m_typesQuery entry.
						columnsArray += (GetColumn(m_columns.Length-1) + ", ");
					}
					columnsArray = columnsArray.TrimEnd(new char [] { ',', ' '});
					
					if (orderCols != null)
					{
						orderBy += " ORDER BY ";
						// Saving timestamps splitted we need to order also in another column
						if (m_config.saveMSec == StDBConfig.SAVE_TIMESTAMP_SEPARATED)
						{
							size = orderCols.Length;
							for (int i=0; i<size; i++)
							{
								// A split timestamp is ordered by seconds and then by ms, both in
								// the same direction.
								orderBy += GetColumn(m_colIndexes[orderCols[i]]) + (ascOrder[i] ? " ASC, " : " DESC, ");
								if (m_types[m_colIndexes[orderCols[i]]] == StDBConfig.DT_TIMESTAMP)
								{
									orderBy += GetColumn(m_colIndexes[orderCols[i]]+1) + (ascOrder[i] ? " ASC, " : " DESC, ");
								}
							}
						}
						else
						{
							size = orderCols.Length;
							for (int i=0; i<size; i++)
							{
								orderBy += GetColumn(m_colIndexes[orderCols[i]]) + (ascOrder[i] ? " ASC, " : " DESC, ");
							}
						}
						orderBy = orderBy.TrimEnd(new char [] { ',', ' '});
					}
					string commandTxt = null;
					command = m_queryConnection.CreateCommand();

					// Condition was not resolved in a where, we create one
					commandTxt = "SELECT ";
					// use TOP clause if indicated in the provider
					if (m_provider.enableTop && top>0)
					{
						commandTxt = commandTxt + "TOP " + top + " ";
					}
					if (columnsArray != null)
					{
						commandTxt += columnsArray + " FROM ";
					}
					else
					{
						commandTxt += "* FROM ";
					}
					commandTxt += GetTable();
					// if no whole condition was written by hand create the criteria otherwise concat where
					if (condition == null || condition.Length<1)
					{
						if (criterias != null)
						{
							commandTxt += CreateCriteria(0, criterias, criteriaCols, criteriaValues);
							FillValues(0, command, criteriaCols, criteriaValues, criterias);
						}
						commandTxt += orderBy;
					}
					else
					{
						commandTxt += " WHERE " + condition;
					}

					command.CommandText = commandTxt;
					m_reader = command.ExecuteReader();

					if (m_reader != null)
					{
						// Saves random accessing information
						FillRandomData(top);
						AddSecDataRows(orderCols, ascOrder);
						m_reader.Close();
						m_reader = null;

						return m_dataRows.Count;
					}
				}
				return -1;
			}
			catch (System.Exception e) 
			{
				if (m_queryConnection != null)
				{
					// On failure the query connection is closed and the cache cleared before the
					// wrapped exception is thrown.
					CloseQuery();
					EndQuery();
				}
				throw new StADOException(m_config, (command != null) ? command.CommandText : null, e);
			}
			finally
			{
				System.Threading.Monitor.Exit(m_queryConnection);
			}
		}

        /// <summary>
        /// Closes query connection only, else it will pass, m_connection will not be closed
        /// </summary>
        private void CloseQuery()
        {
            // Locks the query connection itself and only traces errors while closing it.
            if (m_queryConnection != null)
            {
                try
                {
                    System.Threading.Monitor.Enter(m_queryConnection);
                    if (m_queryConnection.State != ConnectionState.Closed)
                    {
                        m_queryConnection.Close();
                    }
                }
                catch (System.Exception e) 
                {
                    StDB.Trace(e.Message);
                } 
                finally
                {
                    System.Threading.Monitor.Exit(m_queryConnection);
                }
            }
        }

		/// <summary>
		/// Ends last query
		/// </summary>
		internal void EndQuery()
		{
			EndQuery(true);
		}
		
		/// <summary>
		/// Ends last query, closes connection if needed
		/// </summary>
		internal void EndQuery(bool close)
		{
			// Locks m_connection, not the query connection. With no write connection it returns at
			// once and leaves any cached rows in place.
			if (m_connection == null)
			{
				return;
			}
			try 
			{
				System.Threading.Monitor.Enter(m_connection);
				if (m_reader != null)
				{
                    m_reader.Close();
                    m_reader = null;
                }
				
				if (m_dataRows != null)
				{
					m_dataRows.Clear();
				}
				if (close)
				{
					// A query connection shared with writes stays open.
					if (m_queryConnection != m_connection)
					{
						CloseQuery();
					}
				}

				m_pos = -1;
			}
			finally
			{
				System.Threading.Monitor.Exit(m_connection);
			}
		}
		
		/// <summary>
		/// Retries such as connections and requesta
		/// </summary>
		/// <returns> True if the request will be retried</returns>
		public bool CanRetry()
		{
			// Limits reconnect attempts to one per config.retryInterval milliseconds, or none when
			// the interval is 0. i < 0 covers TickCount wrapping around. Example: interval 5000
			// and last attempt at 1000: a call at 3000 returns false, a call at 6500 returns true
			// and restarts the wait.
			if (m_config.retryInterval == 0)
			{
				return true;
			}
			if (m_lastTick == -1)
			{
				m_lastTick = System.Environment.TickCount;
				return true;
			}
			int i = System.Environment.TickCount - m_lastTick;
			if (i < 0 || i > m_config.retryInterval)
			{
				m_lastTick = System.Environment.TickCount;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Shared by all instances. m_connectionPool maps a connection string to the
		/// StDBConnectionItem holding the shared write connection. m_connectionPoolStrings keeps
		/// one string object per connection string so OpenNonQuery can lock on it.
		/// </summary>
		static Hashtable m_connectionPool = new Hashtable();
		static ArrayList m_connectionPoolStrings = new ArrayList();
		
		internal void CloseConnection()
		{
			// Closes the shared write connection itself, which affects every instance using the
			// same pooled connection.
			if (m_connection != null)
			{
				try 
				{
					System.Threading.Monitor.Enter(m_connection);

					if (m_connection.State != ConnectionState.Closed)
					{
						m_connection.Close();
					}
				}
				finally 
				{
					System.Threading.Monitor.Exit(m_connection);
				}
			}
		}
		
		/// <summary>
		/// Opens a non query connection 
		/// </summary>
		internal bool OpenNonQuery()
		{
			if (m_connection != null)
			{
                lock(m_connection)
                {
                    // Any state other than Open releases this instance's pool entry and forgets
                    // the connection before it is reopened below.
                    if (m_connection.State != ConnectionState.Open)
                    {
                        // connection must be done again
                        CloseNonQuery();
                        m_cmdInsert = null;
                        m_connection = null;
                    }
                    else
                    {
                        return true;
                    }
                }
			}

            string connectionPoolString = null;
            try
            {            
                try
                {
                    System.Threading.Monitor.Enter(m_connectionPoolStrings);
                    if (!m_connectionPoolStrings.Contains(m_config.connection))
                    {
                        m_connectionPoolStrings.Add(m_config.connection);
                    }
                    // The string object taken from the list, not the config's own, becomes the
                    // lock, so equal connection strings held in different objects still serialize
                    // opening and the pool lookup.
                    int index = m_connectionPoolStrings.IndexOf(m_config.connection);
                    connectionPoolString = (string)m_connectionPoolStrings[index];                            
                }
                catch (System.Exception e)
                {
                    StDB.Trace("Error to access connection pool: " + e.Message);
                }
                finally 
                {
                    System.Threading.Monitor.Exit(m_connectionPoolStrings);
                }

                System.Threading.Monitor.Enter(connectionPoolString); // Avoid opening simultaneous connections

                StDBConnectionItem item = null;
                try
                {
                    System.Threading.Monitor.Enter(m_connectionPool);
                    if (m_connectionPool.ContainsKey(m_config.connection))
                    {
                        item = (StDBConnectionItem)m_connectionPool[m_config.connection];
                        m_connection = item.Get();
                    }
                    // A pooled connection that has closed is removed, so a new one is opened
                    // below; an open one is reused after StDB.EditTable runs on it.
                    if (item != null && m_connection.State == ConnectionState.Closed)
                    {
                        m_connectionPool.Remove(m_config.connection);
                        m_connection = null;
                        item = null;
                    }
                }
                finally 
                {
                    System.Threading.Monitor.Exit(m_connectionPool);
                }

                if (item != null)
                {
                    try
                    {
                        System.Threading.Monitor.Enter(m_connection);
                        StDB.EditTable(m_connection, m_config, m_columns, m_types, m_keys);
                    }
                    finally 
                    {
                        System.Threading.Monitor.Exit(m_connection);
                    }            
                    return true;
                }

                // A new connection is tried only when CanRetry allows; otherwise m_connection
                // stays null and false is returned.
                if (CanRetry())
                {
                    m_connection = StDB.OpenConnection(m_config, m_provider);
                }
                if (m_connection != null)
                {
                    try
                    {
                        System.Threading.Monitor.Enter(m_connection);
                        StDB.EditTable(m_connection, m_config, m_columns, m_types, m_keys);
                    }
                    finally 
                    {
                        System.Threading.Monitor.Exit(m_connection);
                    }            
                    try
                    {
                        System.Threading.Monitor.Enter(m_connectionPool);
                        // The new connection is published for other instances with the same
                        // connection string.
                        m_connectionPool.Add(m_config.connection, new StDBConnectionItem(m_connection));
                    }
                    finally 
                    {
                        System.Threading.Monitor.Exit(m_connectionPool);
                    }            
                    return true;
                }
                return false;
    		}
	    	catch (System.Exception e) 
		    {
			    throw new StADOException(m_config, null, e);
    		}
            finally
            {
                // The per-string lock is released only if it was taken.
                if (connectionPoolString != null)
                {
                    System.Threading.Monitor.Exit(connectionPoolString);
                }
            }
		}
	

	    internal void CloseNonQuery()
		{			
			// Releases this instance's use of the pool entry through Free and removes the entry
			// once IsInUse reports false. m_connection itself is neither closed nor cleared here.
			if (m_connection == null)
			{
				return;
			}

			try 
			{
				System.Threading.Monitor.Enter(m_connectionPool);
				StDBConnectionItem item = (StDBConnectionItem)m_connectionPool[m_config.connection];
				if (item != null)
				{						
					item.Free();
					if (!item.IsInUse())
					{
						m_connectionPool.Remove(m_config.connection);
					}
				}
			}

			catch (System.Exception e) 
			{
				throw new StADOException(m_config, null, e);
			}
			finally 
			{
				System.Threading.Monitor.Exit(m_connectionPool);
			}
		}
		
		/// <summary>
		/// Opens a new query connection
		/// </summary>
		internal bool OpenQuery()
		{
			if (m_queryConnection != null)
			{
				// The lock is taken on a local copy because m_queryConnection may be set to null
				// inside.
				IDbConnection queryConnection = m_queryConnection;
				try 
				{
					System.Threading.Monitor.Enter(queryConnection);
					if (m_queryConnection.State == ConnectionState.Closed)
					{
						m_queryConnection = null;
					}
				} 
				finally 
				{
					System.Threading.Monitor.Exit(queryConnection);
				}
			}

			if (m_queryConnection != null)
			{
				return true;
			}

			// With a single-connection provider, queries reuse the write connection.
			if (m_provider.singleConnection)
			{
				if (!OpenNonQuery())
				{
					return false;
				}
				m_queryConnection = m_connection;
				return true;
			}

			if (m_queryConnection == null || m_queryConnection.State == ConnectionState.Closed)
			{
				if (!m_config.connection.Equals(""))
				{
					// CanRetry is evaluated first, so it also advances the retry timer when no
					// failure is pending.
					if (CanRetry() || !m_queryFailed)
					{
						try 
						{
							m_queryConnection = StDB.OpenConnection(m_config);
						}
						catch (System.Exception e)
						{
							m_queryFailed = true;
							throw e;
						}				
						// If no separate connection is returned, queries fall back to the write
						// connection.
						if (m_queryConnection == null)
						{
							if (!OpenNonQuery())
							{
								m_queryFailed = true;
							}
							m_queryConnection = m_connection;
						}
						else 
						{
							m_queryFailed = false;
							// Verify table exists 
							if (!m_config.tableExist)
							{
								StDB.EditTable(m_queryConnection, m_config, m_columns, m_types, m_keys);
								m_config.tableExist = true;
							}
						}                                
					}
				}
			}

            if (m_queryConnection != null)
            {
                return true;
            }
			return false;
		}
	}
}
