/*
 * Builds a provider command from one SQL text and a set of named parameters, then runs it on the
 * connection's IDbConnection, either as a non-query that returns an affected-row count or as a
 * reader that fills an StDBQuery. CreateDbCommand rewrites each @name outside quoted text into the
 * provider's positional placeholder and binds the caller's parameter of that name.
 * GetDataParameter builds each provider parameter. Execute and Fill follow the same sequence: call
 * OnCommandStarting, lock the IDbConnection, open it only if it was closed or broken, time the
 * call and log slow runs. They then close only what they opened, release the lock and call
 * OnCommandCompleted.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
	/// <summary>
	/// Database command.
	/// </summary>
	internal class StDBCommand
	{
		/// <summary>
		/// Supplies the provider, configuration, logging and the IDbConnection; when it is null,
		/// Execute and Fill throw before anything else runs.
		/// </summary>
		private StDBConnection m_connection;
		private string m_sqlCommand = "";
		private StDBParam[] m_pars = new StDBParam[0];
		/// <summary>
		/// Cached (string name, object value) constructor of the provider's parameter type, looked
		/// up on the first GetDataParameter call; if the type has no such constructor it stays null
		/// and every parameter takes the property-setting path.
		/// </summary>
		private System.Reflection.ConstructorInfo m_paramConstructor = null;

		//(USADEV-39116b-1654) Track command execution time for slow query detection
		private const long s_SlowCommandWarningMs = 5000;  // Log warning if command takes > 5 seconds
		/// <summary>
		/// Durations strictly above 1000 ms and up to 5000 ms get a trace entry, and above 5000 ms
		/// a warning; e.g. 1200 ms traces, 6000 ms warns, 900 ms logs nothing.
		/// </summary>
		private const long s_SlowCommandTraceMs = 1000;    // Log trace if command takes > 1 second
		/// <summary>
		/// Only the first 200 characters of the rewritten command text are logged; a 350-character
		/// statement logs characters 0 to 199, and Math.Min keeps shorter text whole.
		/// </summary>
		private const int s_LogCommandTextMaxLength = 200; // Truncate SQL in warning/trace log messages

		internal StDBCommand(StDBConnection connection, string sqlCommand, StDBParam[] pars)
		{
			m_connection = connection;

			// A null command becomes empty, so the scanning loop in CreateDbCommand runs zero
			// times.
			m_sqlCommand = sqlCommand ?? "";

			if (pars == null)
			{
				m_pars = new StDBParam[0];
			}
			else
			{
				// Copies the references into a new array, so replacing elements in the caller's
				// array later does not change this command; the StDBParam objects themselves are
				// shared.
				m_pars = new StDBParam[pars.Length];
				for (int i = 0; i < pars.Length; i++)
				{
					m_pars[i] = pars[i];
				}
			}
			
		}

		/// <summary>
		/// Create an instance for IDbCommand.
		/// </summary>
		/// <param name="conn">IDbConnection object.</param>
		/// <returns>IDbCommand object.</returns>
		private IDbCommand CreateDbCommand(IDbConnection conn)
		{
			StringBuilder sb = new StringBuilder(m_sqlCommand.Length);
			int cmdLen = m_sqlCommand.Length;
			char c = ' ';
			ArrayList names = new ArrayList();
			// Counts placeholders from 1 per @ occurrence, not per distinct name, so "@a ... @a"
			// produces placeholders 1 and 2, both bound to the same StDBParam.
			int idxParam = 0;
			StDBProvider provider = m_connection.Provider;
			IDbCommand dbCmd = null;

			if (conn == null)
			{
				return null;
			}

			// Locks the same object that Execute and Fill lock; Monitor is reentrant, so calling
			// this from inside their lock on the same thread does not block.
			System.Threading.Monitor.Enter(conn);
			
			try
			{
				dbCmd = conn.CreateCommand();

				for (int i = 0; i < cmdLen; i++)
				{
					c = m_sqlCommand[i];

					// Quoted text is copied verbatim up to the matching quote, so an @ inside a
					// string literal or quoted identifier is never taken as a parameter; 'it''s'
					// closes and reopens the quote and stays intact, and an unterminated quote
					// copies the rest of the text.
					if (c == '\'' || c == '"')
					{
						char cEnd = c;

						sb.Append(c);

						i++;
						for (; i < cmdLen; i++)
						{
							c = m_sqlCommand[i];
							sb.Append(c);
							if (c == cEnd)
							{
								break;
							}
						}
					}
					else if (c == '@')
					{
						// Parameter
						string name = "@"; // Name with @
						// The name takes letters, digits and underscores after @; i-- steps back
						// so the outer loop's increment revisits the stopping character, e.g.
						// "@id)" yields "@id" and then appends ")". A lone "@" still uses up a
						// placeholder with the name "@".
						i++;
						for (; i < cmdLen; i++)
						{
							c = m_sqlCommand[i];
							if (!char.IsLetterOrDigit(c) && c != '_')
							{
								i--;
								break;
							}
							name += c;
						}

						// Add a parameter substitution
						idxParam++;
						// The @name text is replaced by the provider's placeholder for this
						// position, and the name is kept in the same order so the binding loop
						// below can match it.
						sb.Append(provider.GetParam(idxParam, true));

						// Keep the parameter name
						names.Add(name);
					}
					else
					{
						// Add char
						sb.Append(c);
					}
				}

				dbCmd.CommandType = CommandType.Text;
				dbCmd.CommandText = sb.ToString();
				dbCmd.CommandTimeout = m_connection.Config.QueryTimeout;
				dbCmd.Parameters.Clear();

				//Add the parameters
				for (int i = 0; i < names.Count; i++)
				{
					// Matching is case-insensitive and the first match in m_pars wins; a
					// placeholder with no matching parameter is bound to a STRING parameter with a
					// null value, which is sent as DBNull.
					string parName = ((string)names[i]).ToLower();
					StDBParam matchedPar = new StDBParam("", StDBType.STRING, null);

					for (int j = 0; j < m_pars.Length; j++)
					{
						if (m_pars[j].Name.ToLower() == parName)
						{
							matchedPar = m_pars[j];
							break;
						}
					}
					// Passes i + 1 so the parameter name equals the 1-based placeholder index
					// generated during scanning.
					IDbDataParameter dbPar = GetDataParameter(dbCmd, i + 1, matchedPar);

					dbCmd.Parameters.Add(dbPar);
				}
			}
			finally
			{
				System.Threading.Monitor.Exit(conn);
			}
			return dbCmd;
		}

		/// <summary>
		/// Execute database operation that does not return results (INSERT / DELETE / UPDATE / DDL).
		/// </summary>
		/// <returns></returns>
		public int Execute()
		{
			int affectedRows = -1;

			if (m_connection == null)
			{
				throw new StDBException(0, "", StResourceMgr.GetString("Invalid.Connection.Cannot.Execute.Commmand"));
			}

			IDbConnection conn = m_connection.IDbConnection;

			if (conn == null)
			{
				throw new StDBException(m_connection.ID, "", StResourceMgr.GetString("Invalid.Connection.Cannot.Execute.Commmand"));
			}

			//(USADEV-39116b-1654) Notify connection that a command is starting
			m_connection.OnCommandStarting();

			// Taken after OnCommandStarting and released before OnCommandCompleted, so IsExecuting
			// is already true while this thread waits for the lock.
			System.Threading.Monitor.Enter(conn);

			bool isOpened = false;
			string commandText = "";
			
			try
			{
				using (IDbCommand dbCmd = CreateDbCommand(conn))
				{
					if (dbCmd == null)
					{
						throw new StDBException(m_connection.ID, "", StResourceMgr.GetString("Invalid.Command"));
					}

					commandText = dbCmd.CommandText;

					// Records whether this call opens, and therefore must close, the connection; a
					// connection that was already open is left open afterwards.
					isOpened = (conn.State == ConnectionState.Closed || conn.State == ConnectionState.Broken);

					//(USADEV-39116b-1654) Time command execution for slow query detection
					if (isOpened)
					{
						try 
						{ 
							// An open failure is logged with the connection string and rethrown;
							// the outer catch then wraps it in an StDBException.
							conn.Open();
							m_connection.LogConnectionString(LogType.trace, "Open Database Connection", "Success", conn.ConnectionString); 
						}
						catch(System.Exception e) 
						{ 
							m_connection.LogConnectionString(LogType.error, "Could not open connection.", e.ToString(), conn.ConnectionString); 
							throw e; 
						}
					}

					// Times only ExecuteNonQuery, not command building or opening the connection.
					Stopwatch cmdWatch = Stopwatch.StartNew();
					affectedRows = dbCmd.ExecuteNonQuery();
					cmdWatch.Stop();

					//(USADEV-39116b-1654) Log slow commands for diagnostics
					if (cmdWatch.ElapsedMilliseconds > s_SlowCommandWarningMs)
					{
						m_connection.Log(LogType.warning,
							string.Format("Slow command ({0}ms): {1}", cmdWatch.ElapsedMilliseconds, commandText.Substring(0, Math.Min(commandText.Length, s_LogCommandTextMaxLength))), "");
					}
					else if (cmdWatch.ElapsedMilliseconds > s_SlowCommandTraceMs)
					{
						m_connection.Log(LogType.trace,
							string.Format("Command duration: {0}ms", cmdWatch.ElapsedMilliseconds), "");
					}
				}
			}
			catch(System.Exception e)
			{
				// Every failure, including StDBExceptions raised above, is wrapped with the
				// connection ID and the rewritten command text, which is empty if the failure came
				// before the command existed.
				throw new StDBException(m_connection.ID, commandText, e.Message, e);
			}
			finally
			{
				// Apparently, certain providers do not behave very well. Tested under ODBC and it does not behave nice
				// so we need to try/catch and ignore errors.
				try
				{
					// Close errors are swallowed so they neither replace the original exception
					// nor skip Monitor.Exit and OnCommandCompleted.
					if (isOpened)
					{
						conn.Close();
					}
				}
				catch { }

				System.Threading.Monitor.Exit(conn);

				//(USADEV-39116b-1654) Notify connection that command completed
				m_connection.OnCommandCompleted();
			}

			return affectedRows;
		}

		/// <summary>
		/// Retrieves schema values from a System.Data.DataRowView for onlyschema mode queries.
		/// Return default values when the retrieval fails.
		/// </summary>
		/// <param name="dr">System.Data.DataRowView item retrieved from the ODBC result.</param>
		/// <param name="paramValue">Parameter to be retrieved.</param>
		/// <returns>The value of the parameter in dr. Returns null when parameter name is not valid.</returns>
		///27355: Adding this method just to retrieve column schemas
		///so that IF the schema is fetch with this function doens't abort.
		///This function won't abort when calling for schema results that don't have the desired
		///parameter's value.
		///i.e.: Passing "CODE_PAGE" for an ODBC connection will not break the
		///code execution and just return null value. This was failing when this
		///function was used without the try/catch block.
		public object GetSchemaValue(System.Data.DataRowView dr, string paramValue)
		{
			// The DataRowView indexer throws for a column name the schema table lacks; that is
			// traced and null is returned, so callers testing the result with 'is' fall back to
			// their defaults.
			object ret = null;
			try
			{
				ret = dr[paramValue];
			}
			catch (System.Exception e)
			{
				StTracer.Trace(LogType.warning, -1, -1, 
					StResourceMgr.GetString("Error to retrieve parameter: ") + paramValue + 
					"-> " + e.Message);
				//26482: Already had this as default value
				//but now is set explicitly
				ret = null;
			}

			return ret;
		}

		/// <summary>
		/// Create a recordset (execute the query).
		/// </summary>
		/// <param name="query">Rowset to fill.</param>
		/// <param name="maxRows">Maximum number of rows to retrieve.</param>
		public void Fill(StDBQuery query, long maxRows)
		{
			if (m_connection == null)
			{
				throw new StDBException(0, "", StResourceMgr.GetString("Invalid.Connection.Cannot.Execute.Commmand"));
			}

			// Used to map each column's .NET DataType to an StDBType.
			StDBProvider provider = m_connection.Provider;

			IDbConnection conn = m_connection.IDbConnection;

			if (conn == null)
			{
				throw new StDBException(m_connection.ID, "", StResourceMgr.GetString("Invalid.Connection.Cannot.Execute.Commmand"));
			}

			//(USADEV-39116b-1654) Notify connection that a command is starting
			m_connection.OnCommandStarting();

			System.Threading.Monitor.Enter(conn);

			bool isOpened = false;
			string commandText = "";
 			
			try
			{
				using (IDbCommand dbCmd = CreateDbCommand(conn))
				{
					if (dbCmd == null)
					{
						throw new StDBException(m_connection.ID, "", StResourceMgr.GetString("Invalid.Commmand"));
					}

					commandText = dbCmd.CommandText;

					isOpened = (conn.State == ConnectionState.Closed || conn.State == ConnectionState.Broken);

					//(USADEV-39116b-1654) Time command execution for slow query detection
					if (isOpened)
					{
						try 
						{
							conn.Open();
							m_connection.LogConnectionString(LogType.trace, "Open Database Connection", "Success", conn.ConnectionString);
						}
						catch(System.Exception e) 
						{ 
							m_connection.LogConnectionString(LogType.error, "Could not open connection.", e.ToString(), conn.ConnectionString); 
							throw e; 
						}
					}

					Stopwatch cmdWatch = Stopwatch.StartNew();

					// KeyInfo asks the provider to report key columns in the schema table, which
					// is why IsKey is read and hidden columns are filtered below.
					using (IDataReader reader = dbCmd.ExecuteReader(CommandBehavior.KeyInfo))
					{
						DataTable schemaTable = reader.GetSchemaTable();

						if (schemaTable == null)
						{
							ADO.StDB.Log(LogType.warning, "Could not retrive the table schema.");
						}
						DataView dataView = new DataView(schemaTable);

						if (schemaTable != null)
						{
							// Sorting by ColumnOrdinal puts the column list in the reader's
							// ordinal order; it is applied only when a schema table exists.
							dataView.Sort = "ColumnOrdinal";
						}

						ArrayList columns = new ArrayList();

						ArrayList columnOrdinals = new ArrayList();
						foreach (DataRowView drv in dataView)
						{
							// A missing or non-boolean IsHidden counts as visible; hidden columns
							// get no StDBColumn.
							bool isHidden = (GetSchemaValue(drv, "IsHidden") is bool ? (bool)GetSchemaValue(drv, "IsHidden") : false);

							if (!isHidden)
							{
								StDBColumn column = new StDBColumn();
								column.Name = GetSchemaValue(drv, "ColumnName") as string;
								// Reads DataType through the indexer rather than GetSchemaValue,
								// so a schema table without that column throws and Fill ends with
								// an StDBException.
								column.Type = provider.GetStType(drv["DataType"] as System.Type);
								column.MaxSize = (GetSchemaValue(drv, "ColumnSize") is int ? (int)GetSchemaValue(drv, "ColumnSize") : 0);
								column.IsNullable = (GetSchemaValue(drv, "AllowDBNull") is bool ? (bool)GetSchemaValue(drv, "AllowDBNull") : false);
								column.IsPrimaryKey = (GetSchemaValue(drv, "IsKey") is bool ? (bool)GetSchemaValue(drv, "IsKey") : false);
								column.IsReadOnly = (GetSchemaValue(drv, "IsReadOnly") is bool ? (bool)GetSchemaValue(drv, "IsReadOnly") : false);

								columnOrdinals.Add(GetSchemaValue(drv, "ColumnOrdinal") is int ? (int)GetSchemaValue(drv, "ColumnOrdinal") : 0);
								
								object providerType = drv["ProviderType"];
								columns.Add(column);
							}
						}
						StDBColumn[] stColumns = (StDBColumn[])columns.ToArray(typeof(StDBColumn));
						int[] stColOrdinals = (int[])columnOrdinals.ToArray(typeof(int));
						// Columns are set on the query before any row is added.
						query.SetColumns(stColumns);

						int idx = 0;
						int colCount = stColumns.Length;

						// A negative limit means no limit, capped at int.MaxValue; e.g. -1 becomes
						// 2147483647, and 0 reads no rows.
						if (maxRows < 0)
						{
							maxRows = int.MaxValue;
						}

						// idx < maxRows is checked before Read, so with maxRows = 100 the loop
						// stops after row 100 without consuming row 101.
						while (idx < maxRows && reader.Read())
						{
							idx++;

							object[] data = new object[colCount];
							for (int i = 0; i < colCount; i++)
							{
								data[i] = reader.GetValue(i);

								// DBNull becomes null first, so null values skip the conversions
								// below.
								if (data[i] == System.DBNull.Value)
								{
									data[i] = null;
								}
								// BOOLEAN and INTEGER both become Int32 (true gives 1), REAL
								// becomes double, STRING becomes string and DATETIME becomes
								// DateTime; other types keep the provider value. A conversion that
								// overflows, such as a long of 3000000000 to Int32, throws and is
								// wrapped below.
								switch(stColumns[i].Type)
								{
									case StDBType.BOOLEAN:
									case StDBType.INTEGER:
										if (data[i] != null)
										{
											data[i] = Convert.ToInt32(data[i]);
										}
										break;

									case StDBType.REAL:
										if (data[i] != null)
										{
											data[i] = Convert.ToDouble(data[i]);
										}
										break;

									case StDBType.STRING:
										if (data[i] != null)
										{
											data[i] = Convert.ToString(data[i]);
										}
										break;

									case StDBType.DATETIME:
										if (data[i] != null)
										{
											data[i] = Convert.ToDateTime(data[i]);
										}
										break;
								}
							}
							query.AddDataRow(data);
						}

						//(USADEV-39116b-1654) Log when query result set was truncated by the row limit
						if (idx == maxRows && reader.Read())
						{
							// Reached only when the loop stopped at exactly maxRows and one more
							// Read found a further row; with fewer rows than the limit, idx stays
							// below maxRows and Read is not called again.
							m_connection.Log(LogType.warning,
								string.Format("Query requests more than {0} rows. Only the first {1} will be retrieved.", maxRows, maxRows)
								+ " Improve performance by limiting results with WHERE, TOP, or FETCH.", "");

							try
							{
								// Cancel asks the provider to stop sending the remaining rows
								// before the reader is disposed; a provider that cannot cancel
								// only produces a trace entry.
								dbCmd.Cancel();
							}
							catch (System.Exception cancelEx)
							{
								m_connection.Log(LogType.trace,
									"Command cancel failed for current provider.", cancelEx.Message);
							}
						}

						// Unlike Execute, this timing covers fetching and converting all rows and
						// any Cancel, and the row count logged is idx.
						cmdWatch.Stop();

						//(USADEV-39116b-1654) Log slow queries for diagnostics
						if (cmdWatch.ElapsedMilliseconds > s_SlowCommandWarningMs)
						{
							m_connection.Log(LogType.warning,
								string.Format("Slow query ({0}ms, {1} rows): {2}",
									cmdWatch.ElapsedMilliseconds, idx,
									commandText.Substring(0, Math.Min(commandText.Length, s_LogCommandTextMaxLength))), "");
						}
						else if (cmdWatch.ElapsedMilliseconds > s_SlowCommandTraceMs)
						{
							m_connection.Log(LogType.trace,
								string.Format("Query duration: {0}ms, {1} rows", cmdWatch.ElapsedMilliseconds, idx), "");
						}
					}
				}
			}
			catch(System.Exception e)
			{
				m_connection.Log(LogType.trace, "Exception in StDBCommand.Fill", e.Message);

				// StDBExceptions pass through unchanged; any other exception is wrapped with the
				// command text.
				if (e is StDBException)
				{
					throw;
				}
				throw new StDBException(m_connection.ID, commandText, e.Message, e);
			}
			finally
			{
				// Apparently, certain providers do not behave very well. Tested under ODBC and it does not behave nice
				// so we need to try/catch and ignore errors.
				try
				{
					if (isOpened)
					{
						conn.Close();
					}
				}
				catch { }

				System.Threading.Monitor.Exit(conn);

				//(USADEV-39116b-1654) Notify connection that command completed
				m_connection.OnCommandCompleted();
			}
		}

		/// <summary>
		/// Create a parameter
		/// </summary>
		/// <param name="index"></param>
		/// <param name="par"></param>
		/// <returns></returns>
		private IDbDataParameter GetDataParameter(IDbCommand dbCmd, int index, StDBParam par)
		{
			IDbDataParameter dbPar = null;

			// The first call creates a throwaway parameter only to learn the provider's concrete
			// parameter type.
			if (m_paramConstructor == null)
			{
				IDbDataParameter samplePar = dbCmd.CreateParameter();
				m_paramConstructor = samplePar.GetType().GetConstructor(new Type[] { typeof(string), typeof(object) });
			}

			if (m_paramConstructor != null)
			{
				try
				{
					// The constructor path sets only name and value and leaves the DbType to the
					// provider; if Invoke throws, control falls through to the property path.
					dbPar = (IDbDataParameter)m_paramConstructor.Invoke(new object[] { m_connection.Provider.GetParam(index, true), par.Value == null ? DBNull.Value : par.Value});
					return dbPar;
				}
				catch
				{ 
					//21700
				}
			}

			// The fallback path also sets DbType from the StDBType mapping.
			dbPar = dbCmd.CreateParameter();
			dbPar.ParameterName = m_connection.Provider.GetParam(index, true);
			dbPar.DbType = m_connection.Provider.GetDbType(par.Type);
			dbPar.Value = (par.Value == null ? DBNull.Value : par.Value);

			// Only null values on the two SqlClient parameter types get VarChar; the type is
			// matched by full-name string, so this check does not load either assembly.
			if (dbPar.Value == DBNull.Value)
			{
				// Some providers are very strict. This one, for instance, complains because no DbType had been set so it uses
				// varchar anyway but it complains. Setting this happily removes the error.
				string strType = dbPar.GetType().FullName;
				if (strType == "System.Data.SqlClient.SqlParameter")
				{
					SetSqlParameterVarCharType(dbPar);
				}
				else if (strType == "Microsoft.Data.SqlClient.SqlParameter")
				{
					SetMsSqlParameterVarCharType(dbPar);
				}
			}

			return dbPar;
		}

		//(USADEV-40576-2068) Isolate SQL provider type references so the JIT only resolves
		// the specific provider assembly type that is actually loaded at runtime
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void SetSqlParameterVarCharType(IDbDataParameter dbPar)
		{
			((System.Data.SqlClient.SqlParameter)dbPar).SqlDbType = SqlDbType.VarChar;
		}

		/// <summary>
		/// Same as the method above, for Microsoft.Data.SqlClient, and called only when the
		/// parameter's full type name matches it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void SetMsSqlParameterVarCharType(IDbDataParameter dbPar)
		{
			((Microsoft.Data.SqlClient.SqlParameter)dbPar).SqlDbType = SqlDbType.VarChar;
		}
	}
}
