using Studio.ADOServer.Miscellaneous;
using System;
using System.Collections;
using System.Reflection;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using Studio.ADOServer.DB;

namespace Studio.ADOServer.ADO
{
	/// <summary>
	/// Summary description for StDBConnection.
	/// </summary>
	internal class StDBConnection : IStDBConnectionPoolUser, IDisposable
	{
        private static int OPEN_NON_QUERY_TIME_OUT = StDBSettings.GetInt("Communication", "OpenNonQueryTimeOut", 30000);	// Milliseconds to with in case dead lock occurs in OpenNonQuery
        private static bool ENABLE_WATCH_DOG = StDBSettings.GetInt("Options", "EnableWatchDog", 0) == 1;
        private static CultureInfo CULTURE_INFO = new CultureInfo(StDBSettings.GetString("Options", "CultureInfo", "en-US"));
        internal const int MAIN  = 0;       // This is to got the old distributor
		internal const int BACK  = 1;       // The same as previous but you only need to use this in case of Start-Stop otherwise is always 0
		internal const int CONNECTIONS   = 2;   // Used to create the extra available connections, only if you need to use QueryColumns and Count

		/// <summary>
		/// Declaration of all operatori for criteria
		/// Applies only with column based criteria.
		/// </summary>
		public const int CRITERIA_EQUAL             = 0;	//!< Equal
		public const int CRITERIA_NOT_EQUAL         = 1;	//!< Not Equal
		public const int CRITERIA_LIKE              = 2;    //!< Like (case insensitive) to be used with wild characters
		public const int CRITERIA_NOT_LIKE          = 3;    //!< Not Like (case insensitive) to be used with wild characters
		public const int CRITERIA_LESS	            = 4;    //!< Less
		public const int CRITERIA_LESS_EQUAL        = 5;    //!< Less or Equal
		public const int CRITERIA_GREATER           = 6;    //!< Greater
		public const int CRITERIA_GREATER_EQUAL     = 7;    //!< Greater or Equal
		public const int MAX_VALUE_CRITERIA	        = 10;	//!< Reserved for future usage
		/// <summary>
		/// Declaration of all operatori for criteria
		/// Applies for both Column and string based criteria
		/// </summary>
		public const int CRITERIA_OR                = 11;   //!< OR
		public const int CRITERIA_AND               = 12;   //!< AND
		public const int CRITERIA_PARENTESIS_OPEN   = 13;   //!< (
		public const int CRITERIA_PARENTESIS_CLOSE  = 14;   //!< )


		/// <summary>
		/// Declaration of the status of micro second column (if exist)
		/// </summary>
		public const int  MMS_PROVIDER     = 0;	// Use the provider default
		public const int  MMS_DISABLED     = 1;   // Not Used
		public const int  MMS_ENABLED      = 2;   // Ms are added to datetiem column (like aahIO and PLC Server MsTrend)
		public const int  MMS_SEPARATE     = 3;   // Ms are added to a separate column

		private StDBConfig m_config;
		private string m_insertCmd;
		private string[] m_columns;
		private int[] m_colStartIndexes;
		private int[] m_types;
		private int[] m_keys;
		private int[] m_originalKeys;
		private int[] m_indexes;
		private int[] m_typesQuery;
		private int m_lastTick;
		private int m_pos;
		private ConstructorInfo m_paramConstructor;
		private IDbCommand m_cmdInsert;
		private StDBProvider m_provider;
		internal IDbConnection m_connection;
		internal IDbConnection m_queryConnection;
		internal bool m_queryFailed;
		private bool m_enableDecimation;
		private bool m_isTrend;
		private TimeSpan m_decimationInterval;
		private int m_timeOut;
		private int m_longTimeOut;
		private IDataReader m_reader;
		private ArrayList m_dataRows;
		private ArrayList m_secDataRows;
		private ArrayList m_InsertParameters;
		private CommandInformation addRegisterCommands;
		private CommandInformation queryCommands;
		private CommandInformation updateCommands;
		private CommandInformation deleteCommands;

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

        public StDBConnection(StDBConfig	config, string[] columns, int[] types, int[] keys, int[] indexes) 
		{
			m_insertCmd = "";
			m_lastTick  = -1;
			m_timeOut   = 2;
			m_longTimeOut = 5;
			m_dataRows  = new ArrayList();
			m_secDataRows  = new ArrayList();
			addRegisterCommands = new CommandInformation();
			queryCommands = new CommandInformation();
			updateCommands = new CommandInformation();
			deleteCommands = new CommandInformation();

			m_config = config;

            m_provider = StDBProvider.GetProvider(config.connection);
			if (config.saveMSec == 0)	// Default is set, so we reset to the provider value make sure is set
				config.saveMSec = m_provider.SaveMSec;

			// Save the bias position at the end of the columns
			int nSize = (config.saveBias ? 1 : 0);
			ArrayList arrColumns;
			ArrayList arrTypes;
			ArrayList arrColsExist;
			if (config.colsExist == null)
				config.colsExist = new bool[columns.Length];
			if (config.saveMSec == MMS_SEPARATE)
			{
				// Add a column for each timestamp column to use for storing the miliseconds
				arrColumns = new ArrayList( columns.Length + MAX_VALUE_CRITERIA);
				arrTypes   = new ArrayList( types.Length   + MAX_VALUE_CRITERIA);
				arrColsExist=new ArrayList( config.colsExist.Length + MAX_VALUE_CRITERIA);
				m_colStartIndexes = new int[columns.Length + nSize]; 	// We use this after to map positions
				for (int i = columns.Length, j = 0;  j < i; j++) 		// Note no change if is not timestamp
				{
					m_colStartIndexes[j] = arrColumns.Count;
					// Even if second column is not added is save the positions to be used by FillValues
					arrColumns.Add( columns[j]);
					arrTypes.Add( types[j]);
					arrColsExist.Add( config.colsExist[j]);
					if (types[j] == StADO.ST_TIMESTAMP)
					{
						arrColumns.Add( columns[j] + "_ms" );
						arrTypes.Add( StADO.ST_INT);
						arrColsExist.Add( false);	// Because is not existing in config should fool if it exists in db
					}
				}
			}
			else
			{
				arrColumns = new ArrayList(columns);
				arrTypes  = new ArrayList(types);
				arrColsExist=new ArrayList(config.colsExist);
				m_colStartIndexes = new int[columns.Length + nSize]; 	// We use this after to map positions
				for (int i = 0;  i < columns.Length; i++) 
				{
					m_colStartIndexes[i] = i;
				}
			}
			if (config.saveBias)
			{
				m_colStartIndexes[m_colStartIndexes.Length-1] = arrColumns.Count;
				arrColumns.Add("Bias");					// Add the bias column
				arrTypes.Add( StADO.ST_INT);
				arrColsExist.Add( false);	// Because is not existing in config should fool if it exists in db
			}

			m_columns = new string[arrColumns.Count];
			m_types   = new int[arrTypes.Count];
			config.colsExist  = new Boolean[arrColsExist.Count];
			for (int i = 0; i < arrColumns.Count; i++)
			{
				m_types[i]   = (int) arrTypes[i];
				m_columns[i] = (string) arrColumns[i];
				config.colsExist[i] = (Boolean) arrColsExist[i];
			}

			// Map the key columns from original position to new position
			if ( keys != null && keys.Length > 0 && m_colStartIndexes.Length > 0)
			{
				ArrayList arrKeys = new ArrayList();
				for (int i = 0; i < keys.Length; i++)
				{
					int nPos = m_colStartIndexes[keys[i]];
					arrKeys.Add(nPos);
					if (m_types[nPos] == StADO.ST_TIMESTAMP && config.saveMSec == MMS_SEPARATE )
						arrKeys.Add( nPos + 1);	// We consider the microseconds too
				}
				// Convert the arraylist to array
				m_keys = new int[arrKeys.Count];
				for (int i = 0; i < arrKeys.Count; i++)
				{
					m_keys[i] = (int) arrKeys[i];
				}
                m_originalKeys = keys;
            }


            m_timeOut = StDBSettings.GetInt("Communication", "TimeOut", 2);
            m_longTimeOut = StDBSettings.GetInt("Communication", "LongTimeOut", 5);

            // Map the key indexes from original position to new position
            if ( indexes != null && indexes.Length > 0)
			{
				ArrayList arrIdx = new ArrayList();
				for (int i = 0; i < indexes.Length; i++)
				{
					int nPos = m_colStartIndexes[indexes[i]];
					arrIdx.Add(nPos);
					if (m_types[nPos] == StADO.ST_TIMESTAMP && config.saveMSec == MMS_SEPARATE )
						arrIdx.Add( nPos + 1);	// We consider the microseconds too
				}
				// Convert the arraylist to array
				m_indexes = new int[arrIdx.Count];
				for (int i = 0; i < arrIdx.Count; i++)
				{
					m_indexes[i] = (int) arrIdx[i];
				}
			}
			try 
			{
				OpenNonQuery();
			}
			catch(Exception e) 
			{
				StDB.Log(LogType.error, e.Message);
			}
            CreateInsertCmd(null);
        }

		internal bool IsConnected()
		{
			bool bConnected = false;
			if (m_connection != null)
			{
				try 
				{
					Monitor.Enter(m_connection);
					bConnected = (m_connection.State != ConnectionState.Closed);
				}
				finally
				{
					Monitor.Exit(m_connection);
				}
			}
			return bConnected;
		}

		internal string GetColumn(int col) 
		{   // Supports reserved words as col names
			if (m_config.disableDelimiters)
				return m_columns[col];
			return(m_provider.GetColumn(m_columns[col]));
		}

		internal string GetTable() 
		{
			// Supports reserved words as table names
			if (m_config.disableDelimiters)
				return(m_config.table);
			return(m_provider.GetTable(m_config.table));
		}

		internal string CreateInsertCmd(object[] values) 
		{
			int i = 0;
			int total;
			if (values != null)
			{	// Should be equal or greater in case we have extra default values
				for(total = values.Length; i < total; i++)
				{
					if (values[i] == null || values[i].Equals(DBNull.Value))
						break;
				}
			}
			// Check if we have a default columns missing
			if ( m_insertCmd != null && m_insertCmd.Length > 0)
			{
				if (values == null || i >= values.Length)
					return(m_insertCmd);
			}
			string cmd = "INSERT INTO " + GetTable() + " (";
			int j = 0;
			for(j = 0; j < m_columns.Length; j++) 
			{
				if (values == null || (values[j] != null && !values[j].Equals(DBNull.Value)))
					cmd += GetColumn(j) + ", ";
			}
			cmd = cmd.TrimEnd(new char[]{' ', ','});
			cmd += " ) VALUES (" ;
			int k = 0;
			for(j = 0; j < m_types.Length; j++) 
			{
				if (values == null || (values[j] != null && !values[j].Equals(DBNull.Value)))
				{
					cmd += GetParam(k, true) + ", ";
					k++;
				}
			}
			cmd = cmd.TrimEnd(new char[]{' ', ','});
			cmd += " )";
			if (values == null)
				m_insertCmd = cmd;
			return cmd;
		}

		private string GetParam(int nParam, bool usePrefix)
		{
			string nparam = m_provider.ValueString;
			if (m_provider.ValueAddNumber)
				nparam += nParam;
			if (usePrefix)
				return m_provider.ValueStringPrefix + nparam;
			else
				return nparam;
		}

		internal string CreateUpdateCmd(int[] cols, object[] values) 
		{
			string cmd = "UPDATE " + GetTable() + " SET ";
			int nPos = 0;	// Index for parameter use the use of ms column is really wired
			for (int i = 0; i < cols.Length; i++) 
			{
				int nIdx = m_colStartIndexes[cols[i]];
				if (values[i] == null || values[i].Equals(DBNull.Value)) 
				{
					cmd += GetColumn(nIdx) + "=NULL, ";
				} 
				else 
				{
					cmd += GetColumn(nIdx) + "=" + GetParam(nPos, true) + ", ";
					if (m_config.saveMSec == MMS_SEPARATE && m_types[nIdx] == StADO.ST_TIMESTAMP )
					{
						nPos++;
						cmd += GetColumn(nIdx + 1) + "=" + GetParam(nPos, true) + ", ";
					}
					nPos++;
				}
			}
			cmd = cmd.TrimEnd(new char[]{' ', ','});
			return(cmd);
		}

		internal string CreateDeleteCmd()
		{
			string cmd = "DELETE FROM " + GetTable() ;
			return(cmd);
		}

		private IDbDataParameter CreateNewParam(int index, object val, IDbCommand cmd) 
		{
			IDbDataParameter aux = null;
			try
			{
				if (m_paramConstructor == null)	// We only get the constructor of the parameter using reflection
				{
					aux = cmd.CreateParameter();	// The command has been already created in the caller
					System.Type[] ptypes = new System.Type[2];
					ptypes[0] = typeof(System.String);
					ptypes[1] = typeof(System.Object);
					m_paramConstructor = aux.GetType().GetConstructor(ptypes);
				}
				object[] paramValues = new object[2];
				paramValues[0] = GetParam(index, false);	// We don't use the Prefix
				paramValues[1] = val;
				// Create the parameter using the cached constructor
				return((IDbDataParameter) m_paramConstructor.Invoke(paramValues));
			} 
			catch(Exception e)
			{
				StDB.Log(LogType.error, e.Message);
			}
			return null;
		}
		// Only use this function if the type changes
		// We cache the command and all the parameters
		private IDbCommand GetInsertCommand(object[] values)
		{
			if (m_cmdInsert == null || m_InsertParameters == null)
			{
				m_cmdInsert = m_connection.CreateCommand();
				int total = values.Length;	// Should be the same than number of types
				if (m_InsertParameters == null)
					m_InsertParameters = new ArrayList(total);	// We create a new array of total positions
				else
					m_InsertParameters.Clear(); 
				int   theInt    = 0; 	// Dummy default value for integer
				double theReal  = 0.0; 	// Dummy default value for double
				string theString= " "; 	// Dummy default value for string, should not be empty
				DateTime theDateTime = new DateTime(2000, 10, 20, 10, 10, 10);		// Dummy default value for datetime
				Boolean theBool = false; // Dummy default value for Boolean
				for(int i = 0; i < total; i++) 
				{
					switch(m_types[i])
					{
						case StADO.ST_INT:      m_InsertParameters.Add( CreateNewParam(i, theInt, m_cmdInsert)); break;
						case StADO.ST_STRING:   m_InsertParameters.Add( CreateNewParam(i, theString, m_cmdInsert)); break;
						case StADO.ST_REAL:     m_InsertParameters.Add( CreateNewParam(i, theReal, m_cmdInsert)); break;
						case StADO.ST_BOOL:     m_InsertParameters.Add( CreateNewParam(i, theBool, m_cmdInsert)); break;
						case StADO.ST_TIMESTAMP:m_InsertParameters.Add( CreateNewParam(i, theDateTime, m_cmdInsert)); break;
					}
				}
			}
			// Only reset the value of each parameter
			m_cmdInsert.Parameters.Clear();	// Should not be a real cost anyway (Not for OleDb and min for SqlClient)
			int next = 0;
			for(int i = 0; i < values.Length; i++) 
			{
				if (values[i] != null && !values[i].Equals(DBNull.Value)) 
				{
					IDbDataParameter aParam = (IDbDataParameter) m_InsertParameters[i];
					aParam.Value = values[i];
					aParam.ParameterName = GetParam(next, false);
					m_cmdInsert.Parameters.Add( aParam);
					next++;
				}
			}
			return m_cmdInsert;
		}

		private void DestroyInsertCommand()
		{
			if (m_cmdInsert == null)
				return;
			// Destroy the cached command and all the parameters in case the command is not null
			m_cmdInsert.Dispose();
			m_cmdInsert = null;
			// The parameters are destroy implicitaly
		}

		private object[] GetSaveValues(object[] values)
		{
			if (m_config.saveMSec != MMS_ENABLED)
			{
				ArrayList arrValues = new ArrayList(values.Length + 2);	// We add some extra for ms and bias
				int nTotal = values.Length;
				if (!m_config.saveBias)
					nTotal--;
				int nValuesIdx = 0;
				for (int i = 0; i < nTotal; i++)
				{
					// Add all values accoring to the proper types
					if (m_types[nValuesIdx] == StADO.ST_TIMESTAMP)
					{
						// Split the timestamp in several values
						object[] stamps = GetTimeStamp(values[i]);
						for (int j = 0; j < stamps.Length; j++)
						{
							arrValues.Add( stamps[j]);
							nValuesIdx++;
						}
					}
					else
					{
						arrValues.Add( values[i]);
						nValuesIdx++;
					}
				}
				// Convert the arraylist to array
				return arrValues.ToArray();
			}
			else
			{
				if (m_config.saveBias)
					return values;
				object[] strippedValues = new object[values.Length - 1];
				System.Array.Copy(values, strippedValues, strippedValues.Length);
				return strippedValues;
			}
		}

		private object[] GetValues(object[] values, int[] cols, int[] criterias) 
		{
			ArrayList arrValues = new ArrayList(values.Length + 2);	// We add some extra for ms and bias
			if ( m_config.saveMSec != MMS_ENABLED) // We should use cols to get and increase ms testing the type of enter object
			{
				for (int i = values.Length, j = 0; j < i; j++)
				{
					if (CanAddParameter(criterias, j))
					{
						if (m_types[m_colStartIndexes[cols[j]]] == StADO.ST_TIMESTAMP)
						{
							object[] stamps = GetTimeStamp(values[j]);
							for (int k = 0; k < stamps.Length; k++)
							{
								arrValues.Add(stamps[k]);
							}
						}
						else
						{
							arrValues.Add(values[j]);
						}
					}
				}
				return(arrValues.ToArray());
			}
			else
			{
				for (int i = values.Length, j = 0; j < i; j++)
				{
					if (CanAddParameter(criterias, j))
						arrValues.Add(values[j]);
				}
				return (arrValues.ToArray());
			}
		}

		internal bool AddRegister(object[] values) 
		{
			if (!OpenNonQuery())
				return(false);
			bool bRetVal = false;
			object[] saveValues = null;
			IDbCommand aCmd= null;
            string sError = "";
            int nRowsAffected = 0;
			try 
			{
				Monitor.Enter( m_connection );	// This connection is Thread safe 
				if ( m_connection.State != ConnectionState.Closed)
				{
					saveValues = GetSaveValues(values);
					aCmd = GetInsertCommand(saveValues);  // Returns the cached command
					aCmd.CommandText = CreateInsertCmd(saveValues);
					aCmd.CommandTimeout = m_timeOut;

					aCmd.ExecuteNonQuery();
					bRetVal = true;
				}
			} 
			catch(Exception e) 
			{
				sError = e.Message;
				StDB.Log(LogType.error, e.Message);
				// Destroy the cached command and all the parameters
				DestroyInsertCommand();
				throw new StADOException(m_config , (aCmd == null ? (string)null : aCmd.CommandText), e);
			}
            finally
            {
                if (aCmd != null)
                    addRegisterCommands.addDatabaseCommand(fillCmdInfo(aCmd.CommandText, nRowsAffected, sError, aCmd));
                Monitor.Exit(m_connection);
            }
            return (bRetVal);
		}

        private cmdInfoItem fillCmdInfo(string commandText, int affectedRows, string errorMessge, IDbCommand cmd)
        {
            cmdInfoItem newItem = new cmdInfoItem();
            newItem.text = ReplaceValues(commandText,cmd);
            newItem.errorMsg = errorMessge;
            newItem.affectedRows = affectedRows;
            newItem.setExecutedTime();
            return newItem;
        }

        internal void Destroy() 
		{
			try 
			{
				EndQuery();
				CloseNonQuery();
				DestroyInsertCommand();
			} 
			catch(Exception e) 
			{
				StDB.Log(LogType.error, e.Message);
			}
		}

		private bool IsValidQuery() 
		{
			return IsValidQuery(false);
		}

		private bool IsValidQuery(bool onlyRows) 
		{
			if (onlyRows) 
			{
				if (m_dataRows.Count == 0)
					return(false);
			} 
			else
			{
				if (m_reader == null && m_dataRows.Count == 0)
					return(false);
			}
			return true;
		}

		private object GetColValue(int col) 
		{
			if (m_reader != null) {
				return(m_reader.IsDBNull(col) ? null : m_reader.GetValue(col));
			}
			return null;
		}

		private object GetUnifiedTimeStamp(object time, object ms)
		{
            Int32 nMs = 0;
            if (ms != null)
                nMs = Convert.ToInt32(ms);
            TimeSpan timeSpan;
            if (time is TimeSpan)
            {
                timeSpan = (TimeSpan)time;
                return new TimeSpan(0, timeSpan.Hours,
                    timeSpan.Minutes,
                    timeSpan.Seconds,
                    nMs);
            }
            else
            {
                DateTime timeStamp = Convert.ToDateTime(time);
                return new DateTime(timeStamp.Year,
                        timeStamp.Month,
                        timeStamp.Day,
                        timeStamp.Hour,
                        timeStamp.Minute,
                        timeStamp.Second,
                        nMs);
             }
        }

		internal object[] GetRowValues() 
		{
			object[] values = new object[m_typesQuery.Length];
			int currentCol = 0;
			for(int i = m_typesQuery.Length, j = 0; j < i; j++) 
			{
				int startCol = currentCol;
				try 
				{
						values[j] = GetColValue(currentCol);
						if (values[j] == null)// Same as previous DBNull.Value is translated in to null
						{
							if (m_config.saveMSec == MMS_SEPARATE && m_typesQuery[j] == StADO.ST_TIMESTAMP)
								currentCol+= 2;
							else
								currentCol++;
							continue;
						}
						switch (m_typesQuery[j]) 
						{
							case StADO.ST_BOOL:
							case StADO.ST_INT:		values[j] = (int)    Convert.ToInt32 (values[j]);
								break;
							case StADO.ST_REAL:		values[j] = (double) Convert.ToDouble(values[j]);
								break;
							case StADO.ST_STRING:   values[j] = (string) values[j].ToString();
								break;
							case StADO.ST_TIMESTAMP:
                                if (m_config.saveMSec != MMS_SEPARATE)
                                {
                                    if (!(values[j] is TimeSpan))   // Note that Oracle return a date time and is not Datetime type
                                        values[j] = (DateTime)Convert.ToDateTime(values[j]);//aahIO will store a part in another column

                                }
                                else
                                {
                                    currentCol++;
                                    values[j] = GetUnifiedTimeStamp(values[j], GetColValue(currentCol));
                                }
                                break;
						}
						currentCol++;
				}
				catch (System.IndexOutOfRangeException e) 
				{
					// The user probably called GETALL with columns that did not exist
					throw e;
				} 
				catch (Exception e) 
				{
					currentCol = startCol + ((m_config.saveMSec == MMS_SEPARATE && m_typesQuery[j] == StADO.ST_TIMESTAMP) ? 2 : 1);
					switch (m_typesQuery[j]) 
					{
						case StADO.ST_BOOL:
						case StADO.ST_INT:		values[j] = (int)0;
							break;
						case StADO.ST_REAL:		values[j] = 0;
							break;
						case StADO.ST_STRING:  values[j] = 0;
							break;
						case StADO.ST_TIMESTAMP:values[j] = new DateTime(1900, 1, 1);
							break;
					}
					StDB.Log(LogType.error, e.Message);
				}

			}
			return values;
		}

		internal object[] GetNext() 
		{
			if (!IsValidQuery())
				return (null);
			if (m_reader != null && !m_reader.Read())
				return(null);
			if (m_dataRows.Count > 0) 
			{

				m_pos++;
				if (m_dataRows.Count <= m_pos || m_pos < 0)
					return(null);
			}
			if (m_reader != null)
				return GetRowValues();
			else
				return (object[]) m_dataRows[m_pos];
		}

		internal void AddSecQueryRegister(object[] values)
		{
			// We don't sort until the main one is called to sort, but we add as second in a different collection
			m_secDataRows.Add(values);
		}

		internal object[] GetPrevious() 
		{
			if (!IsValidQuery(true))
				return (null);
			m_pos--;
			if (m_pos < 0)
				return(null);
			return(object[]) m_dataRows[m_pos];
		}

		internal object[] GetAt(int pos) 
		{
			if (!IsValidQuery(true))
				return (null);
			if (pos < 0 || pos >= m_dataRows.Count)
				return (null);
			return (object[]) m_dataRows[pos];
		}

		internal bool MoveTo(int pos) 
		{
			if (!IsValidQuery(true))
				return (false);
			if (pos < -1 || pos > m_dataRows.Count)
				return false;
			m_pos = pos;
			return true;
		}
		internal string CreateCriteria(int offset, int[] criterias, int[] criteriaCols, object[] values) 
		{
			return CreateCriteria(offset,criterias, criteriaCols, values , false);
		}
		internal string CreateCriteria(int offset, int[] criterias, int[] criteriaCols, object[] values, bool append)
		{
			try 
			{
				if (criterias == null)
					return("");
				string cmd = "";
				int param = offset;
				string strCriteria = null;
				for(int i = 0; i < criterias.Length; i++)
				{
					int nDestCol = 0;
					if ( criterias[i] <= MAX_VALUE_CRITERIA)
					{
						nDestCol = m_colStartIndexes[criteriaCols[i]];
						// Special case that we need to handle when ms are in sepparate column
						if (m_config.saveMSec == MMS_SEPARATE && 
							m_types[nDestCol] == StADO.ST_TIMESTAMP )
						{
							cmd += " " + GetSeparateMSecCriteria( criterias[i], nDestCol, param, values[i]);
							if (values[i] != null && !values[i].Equals(DBNull.Value))
								param = param + 3;
							continue;
						}
					}
					// standar code when is null continue because we don't need criteria value
					if (values[i] == null || values[i].Equals(DBNull.Value))
					{
						if ( criterias[i] <= MAX_VALUE_CRITERIA)
						{
							switch(criterias[i])
							{
								case CRITERIA_EQUAL:		//!< Equal NULL = NULL
									cmd += " " + GetColumn( nDestCol) + " IS NULL";
									continue;
								case CRITERIA_NOT_EQUAL:    //!< Not Equal
									cmd += " " + GetColumn( nDestCol) + " IS NOT NULL";
									continue;
								default:    // Other operators are skipped for null values
									continue;
							}
						}
					}

					// Normal case Calculate the operation
					switch(criterias[i])
					{
						case CRITERIA_EQUAL:		// Equal is translated as can be NULL
							strCriteria = "="; break;
						case CRITERIA_NOT_EQUAL:
							strCriteria = "<>"; break;
						case CRITERIA_LIKE:
							strCriteria = "LIKE"; break;
						case CRITERIA_NOT_LIKE:
							strCriteria = "NOT LIKE"; break;
						case CRITERIA_GREATER:
							strCriteria = ">"; break;
						case CRITERIA_GREATER_EQUAL:
							strCriteria = ">="; break;
						case CRITERIA_LESS:
							strCriteria = "<"; break;
						case CRITERIA_LESS_EQUAL:
							strCriteria = "<="; break;

						case CRITERIA_OR:
							strCriteria = "OR"; break;
						case CRITERIA_AND:
							strCriteria = "AND"; break;
						case CRITERIA_PARENTESIS_OPEN:
							strCriteria = "("; break;
						case CRITERIA_PARENTESIS_CLOSE:
							strCriteria = ")"; break;
						default:
							strCriteria = StResourceMgr.GetString("Criteria.Operation.Error"); break;
					}

					if ( criterias[i] <= MAX_VALUE_CRITERIA)
					{
						cmd += " " + GetColumn( nDestCol) + " " + strCriteria;
						cmd += " " + GetParam(param, true) + "";
						param++;
					}
					else
					{
						cmd += " " + strCriteria ;	// No need to get column and param
					}
				}
				if (cmd.Length > 0) 
				{
					if (append)
						return " AND (" + cmd.TrimEnd(new char[]{',', ' '})+")";
					else
						return " WHERE " + cmd.TrimEnd(new char[]{',', ' '});
				}
				return ("");
			} 
			catch(Exception e) 
			{
				StDB.Log(LogType.error, e.Message);
				throw e;
			}
		}

		private string GetSeparateMSecCriteria(int criteria, int col, int param, object val)
		{
			if (val == null || val.Equals(DBNull.Value))
			{
				switch(criteria)
				{
					case CRITERIA_EQUAL: return GetColumn( col) + " IS NULL AND " + GetColumn( col + 1) + " IS NULL";
					case CRITERIA_NOT_EQUAL: return "(" + GetColumn( col) + " IS NOT NULL OR " + GetColumn( col + 1) + " IS NOT NULL)";
					default: throw new StADOException(m_config, null, null, StResourceMgr.GetString("Criteria.Null.Value.Operator") ); // Should not arrive here
				}
			}
			string ctrlCri;
			string msCri;
			string strCri = "OR";
			switch(criteria)
			{
				case CRITERIA_EQUAL: 
					ctrlCri = "="; msCri = "=";
					strCri = "AND";
					break;
				case CRITERIA_NOT_EQUAL:
					ctrlCri = "<>"; msCri = "<>"; 
					strCri = "OR";
					break;
				case CRITERIA_GREATER:
					ctrlCri = ">"; msCri = ">";
					break;
				case CRITERIA_GREATER_EQUAL:
					ctrlCri = ">"; msCri = ">=";
					break;
				case CRITERIA_LESS:
					ctrlCri = "<"; msCri = "<";
					break;
				case CRITERIA_LESS_EQUAL:
					ctrlCri = "<"; msCri = "<=";
					break;
				default :
					ctrlCri = StResourceMgr.GetString("Criteria.Operation.Error"); 
					msCri   = StResourceMgr.GetString("Criteria.Operation.Error"); 
					break;
			}
			string cri = "";
			return(cri + "( " + GetColumn(col) + " " + ctrlCri + " " + GetParam(param, true) + 
				" " +  strCri + " ( " + 
				GetColumn(col) + " = " + GetParam(param + 1, true) + 
				" AND " + 
				GetColumn(col + 1) + " " + msCri + " " + 
				GetParam(param + 2 , true) + "))");
		}

		private bool CanAddParameter(int[] criterias, int index)
		{
			if (criterias == null)
				return true;
			if (criterias[index] <= MAX_VALUE_CRITERIA)
				return true;
			else
				return false;
		}

        internal string ReplaceValues(string sql, IDbCommand cmd)
        {
            Thread.CurrentThread.CurrentCulture = CULTURE_INFO;
            StringBuilder result = new StringBuilder(sql.Length + 32);
            int start = 0;
            foreach (IDataParameter obj in cmd.Parameters)
            {
                String token = m_provider.ValueStringPrefix + obj.ParameterName;
                int pos = sql.IndexOf(token, start);
                if (pos < start)
                {
                    result.Append(sql.Substring(start));
                    return result.ToString();
                }
                else
                {
                    result.Append(sql.Substring(start, pos - start));
                    if (obj.Value is DateTime || obj.Value is String)
                    {
                        result.Append("'");
                        if (m_config.saveMSec == StDBConnection.MMS_ENABLED && obj.Value is DateTime)
                        {
                            result.Append(((DateTime)obj.Value).dateTimeToStringWithMiliseconds());
                        }
                        else
                        {
                            result.Append(obj.Value.ToString().Replace("'", "''"));
                        }
                        result.Append("'");
                    }
                    else
                    {
                        if (obj.Value is Boolean)
                        {
                            result.Append(((bool)obj.Value) ? 1 : 0);
                        }
                        else
                        {
                            result.Append(obj.Value.ToString());
                        }
                    }
                }
                start = pos + token.Length;
            }
            if (start < sql.Length)
            {
                result.Append(sql.Substring(start));
            }
            cmd.Parameters.Clear();
            return result.ToString();
        }

        internal int FillValues(int offset, IDbCommand cmd, int[] cols, object[] values, int[] criterias)
        {
            return FillValues(offset, cmd, cols, values, criterias, false);
        }
		internal int FillValues(int offset, IDbCommand cmd, int[] cols, object[] values, int[] criterias, Boolean singleMs) 
		{
			if (values == null)
				return(0);

			object[] newValues = GetValues(values, cols, criterias);	// Get the values for each microsecond column making a new array
			int next = offset;
			int nIdxStart = 0;
			if ( m_config.saveMSec == MMS_SEPARATE)	// We should use cols to get and increase ms
			{
				// We don't use array copy and the result that we will get is according to the number of new array
				for (int i = 0; i < cols.Length; i++)
				{ // The ms column is not included because is already done that is the reason of all this stuff.
                    if (CanAddParameter(criterias, i))
                    {
                        if (newValues[nIdxStart] != null && !newValues[nIdxStart].Equals(DBNull.Value))
                        {
                            cmd.Parameters.Add(CreateNewParam(next++, newValues[nIdxStart], cmd));
                            // The second column should be also added because it could be used by the caller.
                            if (m_types[m_colStartIndexes[cols[i]]] == StADO.ST_TIMESTAMP)
                            {
                                if (!singleMs) cmd.Parameters.Add(CreateNewParam(next++, newValues[nIdxStart], cmd));
                                nIdxStart++;
                                cmd.Parameters.Add(CreateNewParam(next++, newValues[nIdxStart], cmd));
                            }
                        }
                        else if (m_types[m_colStartIndexes[cols[i]]] == StADO.ST_TIMESTAMP)
                        {   // This case we need to increase the start index but we don't add a parameter
                            nIdxStart++;
                        }
                        nIdxStart++;
					}
				}

			}
			else
			{
				for (int i = 0; i < cols.Length; i++)
				{
					if (CanAddParameter(criterias, i))
					{
						if (newValues[nIdxStart] != null && !newValues[nIdxStart].Equals(DBNull.Value))
						{
							cmd.Parameters.Add(CreateNewParam(next, newValues[nIdxStart], cmd));
							next++;
						}
						nIdxStart++;
					}
				}
			}
			return (next - offset);
		} // End FillValues

		internal int Update(int[] cols, object[] values, int[] criterias, int[] criteriaCols, object[] criteriaValues) 
		{
			if (!OpenNonQuery())
				return(-1);

			IDbCommand aCmd = null;
            string sError = "";
            int nRowsAffected = 0;
            try 
			{
				Monitor.Enter(m_connection);
				if ( m_connection.State != ConnectionState.Closed)
				{
					aCmd = m_connection.CreateCommand();
					// Build the update command it wont have more than the dyamic ones 
					string cmd = CreateUpdateCmd(cols, values);
					int offset = FillValues(0, aCmd, cols, values, null, true); // Avoid creating the 2 ms columns
					cmd += CreateCriteria(offset, criterias, criteriaCols, criteriaValues);
					FillValues(offset, aCmd, criteriaCols, criteriaValues, criterias);
					if (m_config.disableSQLVariables)// Convert the variables to values in the string
					{
						cmd = ReplaceValues(cmd, aCmd);
					}
					aCmd.CommandText = cmd;
					aCmd.CommandTimeout = m_longTimeOut;
					nRowsAffected = aCmd.ExecuteNonQuery();
                    return nRowsAffected;
				}
				return(-1);  // Error
			} 
			catch(Exception e) 
			{
                sError = e.Message;
                throw new StADOException(m_config, aCmd == null ? (string)null : aCmd.CommandText, e);
			} 
			finally 
			{
                if (aCmd != null)
                {
                    updateCommands.addDatabaseCommand(fillCmdInfo(aCmd.CommandText, nRowsAffected, sError, aCmd));
                    aCmd.Dispose();
                    aCmd = null;
                }
                Monitor.Exit(m_connection);		// Will release the synch  
			}
		} // End Update

		internal int Delete(int[] criterias, int[] criteriaCols, object[] criteriaValues) 
		{
			if (!OpenNonQuery())
				return -1;
			IDbCommand aCmd = null;
            string sError = "";
            int nRowsAffected = 0;
            try 
			{
				Monitor.Enter(m_connection);
				if ( m_connection.State != ConnectionState.Closed)
				{
					aCmd = m_connection.CreateCommand();
					// Build the delete command
					string cmd = CreateDeleteCmd();
					cmd += CreateCriteria(0, criterias, criteriaCols, criteriaValues);
					FillValues(0, aCmd, criteriaCols, criteriaValues, criterias);
					if (m_config.disableSQLVariables)// Convert the variables to values in the string
					{
						cmd = ReplaceValues(cmd, aCmd);
					}
					aCmd.CommandText = cmd;
					aCmd.CommandTimeout = m_longTimeOut;
					nRowsAffected = aCmd.ExecuteNonQuery();
                    return (nRowsAffected);
				}
				return(-1);  // Error
			} 
			catch(Exception e) 
			{
                sError = e.Message;
                if (aCmd != null)
					StDB.Log(LogType.error, e.Message + "[" + aCmd.CommandText + "]");
				else
					StDB.Log(LogType.error, e.Message);
					throw new StADOException(m_config, aCmd == null ? (string)null : aCmd.CommandText, e);
			} 
			finally 
			{
                if (aCmd != null)
                {
                    deleteCommands.addDatabaseCommand(fillCmdInfo(aCmd.CommandText, nRowsAffected, sError, aCmd));
                    aCmd.Dispose();
                    aCmd = null;
                }
                Monitor.Exit(m_connection);		// Will release the synch  
			}
		} // End Delete

		internal int GetCurrentPos() 
		{
			if (!IsValidQuery())
				return (-1);
			return (int) m_pos;
		}

		private object[] GetTimeStamp(object timeStamp)
		{
			object[] stamps;
			int nSaveType = m_config.saveMSec;
			if (nSaveType == MMS_SEPARATE)
				stamps = new object[2];
			else
			{
				stamps = new object[1];
				if (nSaveType == MMS_ENABLED)
				{	// Just return the actual datetime object that has milliseconds
					stamps[0] = timeStamp;
					return stamps;
				}
			}

			if (timeStamp == null || timeStamp.Equals(DBNull.Value))
			{
				stamps[0] = System.DBNull.Value;
				if(stamps.Length >1)
					stamps[1] = System.DBNull.Value;
				return stamps;
			}

			if (timeStamp is DateTime)
			{
				DateTime myDateTime = (DateTime) timeStamp;
				DateTime rmStamp = new DateTime(myDateTime.Year, myDateTime.Month, myDateTime.Day, myDateTime.Hour, myDateTime.Minute, myDateTime.Second); 
				stamps[0] = rmStamp;
				if (nSaveType == MMS_SEPARATE)
				{
					int ms = myDateTime.Millisecond;
					stamps[1] = ms;
				}
			}
			else if (timeStamp is TimeSpan)
			{
				TimeSpan myDatTim = (TimeSpan)timeStamp;
				TimeSpan rmStamp = new TimeSpan(myDatTim.Hours, myDatTim.Minutes, myDatTim.Seconds); 
				stamps[0] = rmStamp;
				if (nSaveType == MMS_SEPARATE)
				{
					int ms = myDatTim.Milliseconds;
					stamps[1] = ms; 
				}
			}
			return stamps;
		}

		internal bool UpdateCurrent(int[] cols, object[] values) 
		{
			try 
			{
				if (!IsValidQuery())
					return(false);
				if (m_pos < 0 || m_pos >= m_dataRows.Count)
					return(false);

				object[] keys = (object[]) m_dataRows[m_pos];

				int keyslen = m_colStartIndexes.Length * 2 - 1;   // We add 1 from the first timestamp (total = 1 = 1 * 2 -1)
				int[] savedCriterias = new int[keyslen];		// One more for the OR
				int[] savedCriteriaCols = new int[keyslen];
				object[] saveKeys = new object[keyslen];
				int i, nCol;
				for (i = 0; i < keyslen; i++) 
				{
					if (i % 2 == 0)	// Save on the even positions the original data
					{
						nCol = (i + 1) / 2;		// From where the colsToSave array is taken
						savedCriterias[i] = StDBConnection.CRITERIA_EQUAL;
						saveKeys[i] = keys[nCol];
						savedCriteriaCols[i] = nCol;
					}
					else	// Only save in the every odd position (the AND)
					{
						savedCriterias[i] = StDBConnection.CRITERIA_AND;
						saveKeys[i] = null;
						savedCriteriaCols[i] = -1;
					}
				}
				int nRetVal = Update(cols, values, savedCriterias, savedCriteriaCols, saveKeys);
				int nKey;
				if (nRetVal > 0)
				{
					for (nKey = 0; nKey < cols.Length; nKey++) 
					{
						keys[cols[nKey]] = values[nKey];
					}
				}
				if ( nRetVal <= 0)
					return false;
				else
					return true;
			} 
			catch(Exception e) 
			{
				throw new StADOException(m_config, null, e);
			}
		}

		public bool SetDecimation(bool enable, int interval) 
		{
			if (m_types[0] != StADO.ST_TIMESTAMP)
				return(false);
			m_isTrend = true;
			m_enableDecimation = enable;
			m_decimationInterval = new TimeSpan(0, 0, 0,0, interval);
			return true;
		}

		private Boolean IsNaN(double d) { // Some of the next return false
			return( double.IsNaN(d) || d == -1.5e+40);
		}

		private List<object[]> SortWithBias(int max)
        {
            List<object[]> result = new List<object[]>();
            while (m_reader.Read() && result.Count < max)
            {
                object[] values = GetRowValues();
                if (m_config.saveBias && m_isTrend)
                {
                    DateTime timeStamp = (DateTime)values[0];
                    Double dBias = Convert.ToDouble(values[values.Length - 1]);
                    timeStamp = timeStamp.AddMinutes(dBias);
                    values[0] = timeStamp;
                }
                result.Add(values);
            }
            if (m_config.saveBias && m_isTrend)
                result.Sort(delegate(object[] a, object[] b)
                {
                    return MyCompare((DateTime)a[0], (DateTime)b[0]);
                });
            return result;
        }
        int MyCompare(System.DateTime a, System.DateTime b)
        {
            return a.CompareTo(b);
        }

        private void RemoveBias(ArrayList list)
        {
            if (!m_config.saveBias || !m_isTrend)
                return;
            foreach (object[] vals in list)
            {
                DateTime timeStamp = (DateTime)vals[0];
                Double dBias = Convert.ToDouble(vals[vals.Length - 1]);
                timeStamp = timeStamp.AddMinutes(-dBias);
                vals[0] = timeStamp;
            }
        }

        private void FillRandomData(int top)
		{
			m_dataRows.Clear();
			int retCount = ((top > 0 && top < StDB.ST_MAX_RET_ROWS) ? top : StDB.ST_MAX_RET_ROWS);
            List<object[]> dataRows = new List<object[]>();
            dataRows = SortWithBias(retCount);
            if (!m_enableDecimation) {
                foreach (object[] item in dataRows)
                {
                    m_dataRows.Add(item);
                }
                RemoveBias(m_dataRows);
				return;
			}
            int n = 1;
            object[] row = null, lastrow = null;
            int itemCount = m_reader.FieldCount;
            if (m_config.saveBias)
                itemCount--;
            if (m_config.saveMSec == MMS_SEPARATE)
                itemCount--;
            bool[] rowsAVGHasINF = new bool[itemCount];
            double[] rowsAVG = new double[itemCount];
            double[] rowsAVGSquared = new double[itemCount];
            object[] sumRow = null, AVGRow = null, squaredAVGRow = null, firstRow = null, minRow = null, maxRow = null;
            DateTime intervalLimit = DateTime.MinValue;
            DateTime rowTS;
            bool mustGroup;
            int j;

            for (int i = 0; m_dataRows.Count < retCount; i++)
            {
                object[] dataRow;
                if (i >= dataRows.Count)
                    dataRow = null; 
                else
                    dataRow = dataRows[i];
                row = dataRow;
				if (row == null && firstRow == null) {
					RemoveBias(m_dataRows);
					return;
				}
                rowTS = row == null ? DateTime.MinValue : (DateTime)row[0];
                mustGroup = false;
                if (intervalLimit != DateTime.MinValue && row != null)
                {
                    for (j = 1; j < itemCount; j++)
                    {
                        mustGroup = IsNaN(Convert.ToDouble(row[j])) ^ IsNaN(Convert.ToDouble(firstRow[j]));
                        if (mustGroup)
                            break;
                    }
                }
                if (intervalLimit == DateTime.MinValue || rowTS > intervalLimit || mustGroup || row == null)
                {
                    if ((intervalLimit != DateTime.MinValue && rowTS > intervalLimit) || (mustGroup || row == null))
                    {
                        sumRow = new object[lastrow.Length];
                        AVGRow = new object[lastrow.Length];
                        squaredAVGRow = new object[lastrow.Length];
                        squaredAVGRow[0] = AVGRow[0] = sumRow[0] = lastrow[0];
                        firstRow[0] = minRow[0] = maxRow[0] = lastrow[0];
                        AVGRow[AVGRow.Length - 1] = sumRow[sumRow.Length - 1] = lastrow[sumRow.Length - 1];
                        for (j = 1; j < itemCount; j++)
                        {
                            if (rowsAVGHasINF[j])
                            {
                                sumRow[j] = rowsAVG[j];
                                AVGRow[j] = rowsAVGSquared[j];
                            }
                            else
                            {
                                sumRow[j] = (rowsAVG[j] / n);
                                AVGRow[j] = (rowsAVGSquared[j] / n);
                            }
                            squaredAVGRow[j] = n;
                            rowsAVGHasINF[j] = false;
                        }
                        if (m_config.saveBias)
                            squaredAVGRow[itemCount] = sumRow[itemCount];
                        AddToDataRows(squaredAVGRow, sumRow, AVGRow, firstRow, minRow, maxRow, lastrow);
                        if (row == null)
                        {
                            RemoveBias(m_dataRows);
                            return;
                        }
                    }
                    lastrow = row;
                    firstRow = (object[])lastrow.Clone();
                    minRow = (object[])lastrow.Clone();
                    maxRow = (object[])lastrow.Clone();
                    for (j = 1; j < itemCount; j++)
                    {
                        rowsAVG[j] = Convert.ToDouble(lastrow[j]);
                        rowsAVGSquared[j] = (rowsAVG[j]);
                        rowsAVGSquared[j] *= rowsAVG[j];
                    }
                    intervalLimit = rowTS.Add(m_decimationInterval);
                    n = 1;
                }
                else
                {
                    lastrow = row;
                    for (j = 1; j < itemCount; j++)
                    {
                        double rowtemp1 = Convert.ToDouble(lastrow[j]);
                        if (!IsNaN(rowtemp1))
                        {
                            if (rowtemp1 < Convert.ToDouble(minRow[j]))
                                minRow[j] = lastrow[j];
                            if (rowtemp1 > Convert.ToDouble(maxRow[j]))
                                maxRow[j] = lastrow[j];
                            if (!double.IsInfinity(rowsAVG[j]))
                            {
                                if (rowsAVGHasINF[j] || rowsAVG[j] > int.MaxValue)
                                {
                                    if (!rowsAVGHasINF[j])
                                    {
                                        rowsAVG[j] /= n;
                                        rowsAVGSquared[j] /= n;
                                        rowsAVGHasINF[j] = true;
                                    }
                                    rowsAVG[j] = rowsAVG[j] * ((double)n / (n + 1)) + rowtemp1 / (n + 1);
                                    rowsAVGSquared[j] = rowsAVGSquared[j] * ((double)n / (n + 1)) + rowtemp1 * rowtemp1 / (n + 1);
                                }
                                else
                                {
                                    rowsAVG[j] += rowtemp1;
                                    rowsAVGSquared[j] += rowtemp1*rowtemp1;
                                }
                            }
                        }
                    }

                    n++;
                }
			}
			RemoveBias(m_dataRows);
        }

        private void AddToDataRows(object[] sumRow, object[] avgRow, object[] squaredAvgRow, object[] firstRow, object[] minRow, object[] maxRow, object[] lastRow)
        {
            m_dataRows.Add((Object)sumRow);
            m_dataRows.Add((Object)avgRow);
            m_dataRows.Add((Object)squaredAvgRow);
            m_dataRows.Add((Object)firstRow);
            m_dataRows.Add((Object)minRow);
            m_dataRows.Add((Object)maxRow);
            m_dataRows.Add((Object)lastRow);
        }

		private void TraceRow(String str, object [] row)
		{
			foreach(object col in row)
				
			{
			}
		}

		private void AddSecDataRows(int[] orderCols, bool[] ascOrder)
		{
			if (m_secDataRows.Count <= 0)
				return;
			// Sort the second query based on the first query to get better performance
			StRegisterComparer rcorg = new StRegisterComparer( m_originalKeys, null, null);
			m_dataRows.Sort( rcorg);	// We use the rc # 1
			int nReg, nTotal;
			for (nReg = 0, nTotal = m_secDataRows.Count; nReg < nTotal; nReg++)
			{
				int nPos = m_dataRows.BinarySearch( 0, m_dataRows.Count, m_secDataRows[nReg], rcorg);
				if ( nPos < 0)	// Only in this case we should add it because n elements did not return the query
				{
					m_dataRows.Insert(~nPos, m_secDataRows[nReg]);
				}
			}
			// Now we sort again using the custom requested sort
			StRegisterComparer rc = new StRegisterComparer( m_originalKeys, orderCols, ascOrder);
			m_dataRows.Sort( rc);
			m_secDataRows.Clear();

		}

		internal int Query(int[] cols, int[] criterias, int[] criteriaCols, object[] criteriaValues, int[] orderCols, bool[] ascOrder,int top, int flags, string condition) 
		{
			m_pos = -1;
			if (!OpenQuery())
				return (-1);
			IDbCommand aCmd = null;
			string sError = "";
			int nRowsAffected = 0;
			try 
			{
				Monitor.Enter(m_queryConnection);  // Query connection
				if ( m_queryConnection.State == ConnectionState.Closed)
					return(-1);
				string strCols = "";
				if (m_config.saveBias)
				{
					m_typesQuery  = new int[cols.Length + 1];
					m_typesQuery[cols.Length] = StADO.ST_INT;
				}
				else
					m_typesQuery  = new int[cols.Length];
				strCols = "";
				int nCol;
				// Be carefull there should possible problems with reserved words ?
				if (m_config.saveMSec == MMS_SEPARATE)
				{
					for (int j = 0; j < cols.Length; j++)
					{
						nCol = m_colStartIndexes[cols[j]];
						m_typesQuery[j] = m_types[nCol];		// We reassign the type for returning accuracy
						strCols += GetColumn(nCol) + ", "; 
						if (m_types[nCol] == StADO.ST_TIMESTAMP)
						{
							strCols += GetColumn(nCol + 1) + ", "; 
						}
					}
				}
				else
				{
					
					for (int j = 0; j < cols.Length; j++)
					{
						m_typesQuery[j] = m_types[cols[j]];
						strCols += GetColumn(cols[j]) + ", "; 
					}
				}

				// Automatically select the bias column at the end for trend
				if (m_config.saveBias)
				{
					strCols += GetColumn(m_columns.Length - 1) + ", "; 
				}

				strCols = strCols.TrimEnd(new char[]{',', ' '});

				string strOrder = "";
				if ( orderCols != null)
				{
					strOrder = " ORDER BY ";
					if (m_config.saveMSec == MMS_SEPARATE)
					{
						// aahIO only will request the timestamp col at this moment
						for (int j = 0; j < orderCols.Length; j++)
						{
							strOrder += GetColumn( m_colStartIndexes[orderCols[j]]) + ((!ascOrder[j]) ? " DESC, " :" ASC, ");
							if (m_types[m_colStartIndexes[orderCols[j]]] == StADO.ST_TIMESTAMP)
							{
								strOrder += GetColumn( m_colStartIndexes[orderCols[j]] + 1) + ((!ascOrder[j]) ? " DESC, " :" ASC, ");
							}
						}
					}
					else
					{
						for (int j = 0; j < orderCols.Length; j++)
						{
							strOrder += GetColumn( m_colStartIndexes[orderCols[j]]) + ((!ascOrder[j]) ? " DESC, " :" ASC, ");
						}
					}
					strOrder = strOrder.TrimEnd(new char[]{',', ' '});
				}
				
				string query = null;
				aCmd = m_queryConnection.CreateCommand();
				query = "SELECT ";
				if (m_provider.EnableTop && top > 0)
					query += "TOP " + top + " ";     // Supported by SQL Server
				if ( strCols != null && strCols.Length > 0)
					query += strCols + " FROM ";
				else
					query += "* FROM ";
				string table = GetTable();
				query += table;
				bool bCriteriaStart = table.ToUpper().IndexOf(" WHERE ") >= 0 && table.ToUpper().IndexOf("SELECT ") < 0;
				if (condition == null || condition.Length <1) // If this is a select * then we need to change some things
				{
					if (criterias != null)
					{
						if (m_provider.EnableRowCount && top > 0)
						{
							query += " WHERE (ROWNUM <= " + top.ToString() + ")"; // Only rows is criteria is NULL
							bCriteriaStart = true;
						}
						query += CreateCriteria(0, criterias, criteriaCols, criteriaValues, bCriteriaStart);
						FillValues(0, aCmd, criteriaCols, criteriaValues, criterias);
						if (m_config.disableSQLVariables)
						{
							query = ReplaceValues(query, aCmd);
						}
					}
					else
					{
						if (m_provider.EnableRowCount && top > 0)
						{
							// Oracle reset the return in each roll, server once this values is writed will only be substituded by min or max :)
							if (bCriteriaStart)
								query += " AND (ROWNUM <= " + top.ToString() + ")";
							else
								query += " WHERE ROWNUM <= " + top.ToString();
						}
					}
					if (strOrder != null && strOrder.Length > 0)
						query += strOrder;     // Add ORDER is case is necesary

					if (m_provider.EnableLimit && top > 0)
						query += " LIMIT " + top.ToString();   // Mysql offers LIMIT statement 
				}
				else
				{
					query += " WHERE " + condition;
				}
				aCmd.CommandText = query;
				DateTime st = DateTime.Now;
				aCmd.CommandTimeout = m_longTimeOut;
				m_reader = aCmd.ExecuteReader();
				if(m_reader!=null)
				{
					FillRandomData(top);
					AddSecDataRows(orderCols, ascOrder);
					m_reader.Close();
					m_reader.Dispose();
					m_reader = null;
					TimeSpan time=DateTime.Now-st;
					StDB.Log(LogType.trace,StResourceMgr.GetString("Trace.Query.Prefix")
						+query+"\r\nRows:"+m_dataRows.Count.ToString()
						+"\r\nQuery Time:"+time.TotalMilliseconds.ToString()+"\r\n");
					return (m_dataRows.Count);
				}
			} 
			catch(Exception e) 
			{
				sError = e.Message;
				StDB.Log(LogType.error, e.Message);
				if (m_reader != null)
				{
					m_reader.Close();
					m_reader.Dispose();
					m_reader = null;
				}
				EndQuery();
				throw new StADOException(m_config, aCmd == null ? (string)null : aCmd.CommandText, e);
			}
			finally
			{
				if (aCmd != null)
					queryCommands.addDatabaseCommand(fillCmdInfo(aCmd.CommandText, nRowsAffected, sError, aCmd));
				if (m_queryConnection != null)
					Monitor.Exit(m_queryConnection);	// Query connection
			}
			return (-1);
		} // End Query

		internal void EndQuery() 
		{
			if (m_queryConnection == null)
				return;
			try 
			{
				Monitor.Enter(m_queryConnection);
				try 
				{
					if (m_queryConnection != m_connection)
					{
						if (m_queryConnection != null && m_queryConnection.State != ConnectionState.Closed)
						{
							m_queryConnection.Close();
							m_queryConnection.Dispose();
							Monitor.Exit(m_queryConnection);
							m_queryConnection = null;
						}
					}
				} 
				catch(Exception e) 
				{
					StDB.Log(LogType.error, e.Message);
				}
				m_pos = -1;
			}
			finally
			{
				if (m_queryConnection != null)
					Monitor.Exit(m_queryConnection);
			}
		}

		public bool CanRetry() 
		{
			if (m_config.retryInterval == 0)
				return (true);
			if (m_lastTick == -1)
				m_lastTick = System.Environment.TickCount;
			else 
			{
				int tick = System.Environment.TickCount - m_lastTick;
				if (tick < 0 || tick > m_config.retryInterval) 
				{
					m_lastTick = System.Environment.TickCount;
				} 
				else 
				{
					return (false);
				}
			}
			return true;
		}

		internal bool OpenNonQuery() 
		{
			if (m_connection != null) 		// Detects when the database has been closed without aahClient noticing.
			{
				Object x = (Object) m_connection;
				try 
				{
					Monitor.Enter(x);
					if (m_connection.State != ConnectionState.Open) 
					{
						CloseNonQuery();
						DestroyInsertCommand();   // We recreate again because connection was crashed and we need to recreate the dyn database
						m_connection = null;
					} 
					else 
					{
						return (true);
					}
				}
				finally 
				{
					Monitor.Exit(x);
				}
			}
			try 
			{	// CALLS TO THE CONNECTION POOLING
				m_connection = StDBConnectionPool.Open(m_config.connection, this);	//DATABASE OPEN
				if (m_connection != null) 
				{
					if (!Monitor.TryEnter(m_connection, OPEN_NON_QUERY_TIME_OUT))
					{
                        if (ENABLE_WATCH_DOG)
                        {
						    StDB.Log(LogType.trace, "Watchdog killed the current process on the OpenNonQuery.");
						    Process.GetCurrentProcess().Kill();
                        }
						return false;
					}
					try 
					{
						StDB.EditTable(m_connection, m_config, m_columns, m_types, m_keys, m_indexes);
						return (true);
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
			return (false);
		}
		
		internal void CloseNonQuery() 
		{
			if (m_connection == null)
				return;
			try 
			{
				StDBConnectionPool.Close(m_config.connection);
				// We still keep the last open connection as a reference so OpenNonQuery can verify the state without going to the pool
			} 
			catch(Exception e) 
			{
				throw new StADOException(m_config, null, e);
			}
		}

		internal bool OpenQuery() 
		{
			if (m_queryConnection != null)
			{
				Object x = (Object) m_queryConnection;
				try  
				{
					Monitor.Enter( x);
					if (m_queryConnection.State == ConnectionState.Closed)
					{
						m_queryConnection.Dispose();	// SqlClient Close destroys also the database, while OLEDB throws an exception if is already oppened
						                                // Sqlclient does not need a dispose, but OLE DB does
						m_queryConnection = null;
					}
				}
				finally
				{
					Monitor.Exit(x);
				}
			}

			if (m_queryConnection != null)
				return (true);
			if (m_provider.SingleConnection) 
			{
				if (!OpenNonQuery())
					return false;
				m_queryConnection = m_connection;
				return true;
			}
			if (m_queryConnection == null || m_queryConnection.State == ConnectionState.Closed)   // CREATES A NEW CONNECTION
			{	// We need another connection to be able to read data and write at the same time 
				// This connection will be open depending on the onConnect option
				if (m_config.connection.Equals("")) 
					return (false);
				if (CanRetry() == true || !m_queryFailed)
				{
					try
					{
						m_queryConnection = StDB.OpenConnection(m_config);
					} 
					catch(Exception e)
					{
						m_queryFailed = true;	// Tell next call to this function to retry in case the internal reason was temporary
						throw e;		// Rethrow cause is not retrying
					}
					if (m_queryConnection == null)
					{
						if (!OpenNonQuery()) // Opens the non-query (synchro mode)
						{
							m_queryFailed = true;
						}
						m_queryConnection = m_connection;
					}
					else
					{
						m_queryFailed = false;
						if ( !m_config.tableExist)
						{
							StDB.EditTable(m_queryConnection, m_config, m_columns, m_types, m_keys, m_indexes);
							m_config.tableExist = true;
						}
					}
				}
			}
			if (m_queryConnection != null)
				return (true);
			return false;
		}

		public IDbConnection OpenNewConnection()
		{
			if (CanRetry() )
				return StDB.OpenConnection(m_config, m_provider);
			return null;
		}

		internal string ConnectionString 
		{
			get 
			{
				if (m_config != null)
					return m_config.connection;
				return("");
			}
		}
		
		internal string Table 
		{
			get 
			{
				if (m_config != null)
					return m_config.table;
				return "";
			}
		}

		internal int RowCount 
		{
			get {
				return(m_dataRows == null ? 0 : m_dataRows.Count);
			}
		}

		public int ColumnCount
		{
			get {
				return(m_columns == null ? 0 : m_columns.Length);
			}
		}

		public void Dispose() 
		{
			try 
			{
				this.Destroy();
			}
			catch {}
		}
	}
}
