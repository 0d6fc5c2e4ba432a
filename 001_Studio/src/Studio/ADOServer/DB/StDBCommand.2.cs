/*
 * Turns an SQL text with named @ parameters into a provider command and runs it. Execute runs it
 * as a non-query and returns the affected-row count. Fill runs it as a reader and copies the
 * schema and rows into an StDBQuery. CreateDbCommand rewrites each @name outside quotes into the
 * provider's numbered placeholder and binds the StDBParam with the matching name, using
 * GetDataParameter to build each provider parameter. Execute and Fill both hold the lock on the
 * provider connection for the whole call, and open and close that connection only if it was closed
 * or broken on entry.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Text;
using System.Threading;
using Studio.ADOServer.ADO;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
	/// <summary>
	/// Summary description for StDBCommand.
    /// Class used to encapsulate database commands.
	/// </summary>
	internal class StDBCommand 
	{
		private StDBConnection m_connection = null;
		private string m_sqlCommand = "";
		private StDBParam[] m_pars = new StDBParam[0];
		/// <summary>
		/// Filled by the first GetDataParameter call with the provider parameter type's (string,
		/// object) constructor. While it stays null, the lookup is repeated on each call and every
		/// parameter goes through CreateParameter instead.
		/// </summary>
		private ConstructorInfo m_paramConstructor = null;
		internal StDBCommand(StDBConnection connection,string sqlCommand,StDBParam[] pars)		
		{
			m_connection = connection;
			// A null command becomes empty text, so CreateDbCommand can scan it without a null
			// check and yields an empty CommandText.
			m_sqlCommand = (sqlCommand == null) ? "" : sqlCommand;
            if (pars == null)
            {
                m_pars = new StDBParam[0];
            }
            else
            {
                // Copies the array itself, so later replacing entries in the caller's array does
                // not change which values bind; the StDBParam objects themselves are shared, not
                // copied.
                m_pars = new StDBParam[pars.Length];
                for (int i = 0; i < pars.Length; i++)
                {
                    m_pars[i] = pars[i];
                }
            }
		}
		private IDbCommand CreateDbCommand(IDbConnection conn)
		{
			// Length of the sqlCommand to process
			StringBuilder sb = new StringBuilder(m_sqlCommand.Length);
            int length = m_sqlCommand.Length;
            char chr = ' ';
            ArrayList idents = new ArrayList();
            int paramCount = 0;
            StDBProvider provider = m_connection.Provider;
            IDbCommand dbCmd = null;

            // A null connection yields a null command, which Execute and Fill turn into an
            // "Invalid.Command" exception.
            if(conn == null)
            return null;

			// Execute and Fill already hold this lock on the same thread; Monitor is re-entrant,
			// so taking it again here does not block.
			Monitor.Enter(conn);
			try
			{
                // The procedure will:
                // 1.Process the input SQL command identifing all the parameters in correct order.
                // 2.Create the cmd.Parameters collection.
                // 3.Fill the paramaters with the correct values.
                // 4.Return the command collection.

				dbCmd = conn.CreateCommand();
                // 1.Process the input SQL command identifing all the parameters in correct order.
                // Process the input SQL command to get all indentifiers
                for (int pos = 0; pos < length; pos++)
                {
                    chr = m_sqlCommand[pos];
                    // A single- or double-quoted literal is copied verbatim up to its matching
                    // quote, so an @ inside it is not treated as a parameter. An unterminated
                    // quote copies the rest of the text.
                    if (chr == '\'' || chr == '"')
                    {
                        char closeChr = chr;
                        sb.Append(chr);
                        for (pos++; pos < length; pos++)
                        {
                            chr = m_sqlCommand[pos];
                            sb.Append(chr);
                            if (chr == closeChr)
                            {
                                break;
                            }
                        }
                        continue;
                    }
                    // The parameter name keeps its leading '@', so StDBParam names must include
                    // the '@' to match in the binding loop below.
                    if (chr == '@')
                    {
                    	// Add '@' to the parameter.
                        string par = "@";
                        
                        // Let's get the full parameter name.
                        for (pos++; pos < length; pos++)
                        {
                            chr = m_sqlCommand[pos];
                            // The name ends at the first character that is not a letter, digit or
                            // underscore; a lone '@' still becomes a placeholder named "@".
                            if (!char.IsLetterOrDigit(chr) && chr != '_')
                            {
                                // Steps back so that the outer loop's pos++ lands on the
                                // terminating character again and copies it to the output.
                                pos--;
                                break;
                            }
                            par = par + chr;
                        }

                        // Created the placeholder: e.g. ? or :b1
                        paramCount++;
                        // Placeholders are numbered by occurrence, starting at 1, so a name used
                        // twice gets two placeholders, and each is bound separately to the same
                        // value.
                        sb.Append(provider.GetParam(paramCount, true));

                        // Add a new parameter to the list of places holders.
                        idents.Add(par);
                        continue;
                    }
                    sb.Append(chr);
                }

                // Create the command object. Specify that the command isn't a stored procedure
                dbCmd.CommandType = CommandType.Text;
                dbCmd.CommandText = sb.ToString();
                dbCmd.Parameters.Clear();

                /* 2. The command object (dbCmd) contains a parameter list that matches the parameter name 
                 * in order.*/
                // Insert the correct values in the paramList object
                for (int paramIndex = 0; paramIndex < idents.Count; paramIndex++)
                {
                    // For each parameter:
                    string paramName = ((string)idents[paramIndex]).ToLower();
                    // Used when no StDBParam has this name: a STRING with a null value, which
                    // GetDataParameter sends as DBNull.
                    StDBParam paramValue = new StDBParam("",StDBType.STRING,null);// Null value

                    // Set the ParameterName and its value
                    for (int parIndex = 0; parIndex < m_pars.Length; parIndex++)
                    {
                        // Names are compared case-insensitively. If two StDBParams share a name,
                        // the first one in the array wins.
                        if (m_pars[parIndex].Name.ToLower() == paramName)
                        {
                            paramValue = m_pars[parIndex];
                            break;
                        }
                    }

                    // paramIndex + 1 equals the paramCount used when this placeholder was written,
                    // so the parameter name built from GetParam matches the placeholder in the
                    // text.
                    IDbDataParameter dbPar = GetDataParameter(dbCmd,paramIndex+1,paramValue);
                    
					// Add the parameter to the command
                    dbCmd.Parameters.Add(dbPar);
                }			
            }
			finally
			{
				Monitor.Exit(conn);
            }
			return dbCmd;
        }

		public int Execute()
		{
  		    int recordsAffected = -1;
			if(m_connection == null)
			{
                throw new StDBException(0, "", StResourceMgr.GetString("Invalid.Connection.Cannot.Execute.Commmand"));
			}
			IDbConnection conn = m_connection.IDbConnection;
            if (conn == null)
            {
                throw new StDBException(m_connection.ID, "", StResourceMgr.GetString("Invalid.Connection.Cannot.Execute.Commmand"));
			}
			// The lock is held from command creation until after the connection is closed again.
			// The connection manager's garbage collector does a TryEnter on this same object and
			// keeps any connection whose lock it cannot take.
			Monitor.Enter(conn);
			bool openSingle = false;
            string cmdString = "";
			try
			{
				using (IDbCommand dbCmd = CreateDbCommand(conn))
				{
                    if (dbCmd == null)
                    {
                        throw new StDBException(m_connection.ID, "", StResourceMgr.GetString("Invalid.Command"));
                    }
                    cmdString = dbCmd.CommandText;
                    // Only a connection that this call opens is closed in the finally block. An
                    // already open connection, such as one shared through the pool, is left open.
                    openSingle = 
					    conn.State == System.Data.ConnectionState.Closed || 
					    conn.State == System.Data.ConnectionState.Broken;  
                    if (openSingle) 
                    {
                        try 
                        {
                            conn.Open();
                            m_connection.LogConnectionString(LogType.trace, "Open Database Connection", "Success", conn.ConnectionString);                         
                        }
                        catch (Exception ex) 
                        {
                            m_connection.LogConnectionString(LogType.error, "Could not open connection.", ex.ToString(), conn.ConnectionString); 
                            // The open failure is logged with the connection string and then
                            // reaches the outer catch, which wraps it in an StDBException.
                            throw ex;
                        } 
                    }
                    recordsAffected = dbCmd.ExecuteNonQuery();
				}
			}
			catch(Exception e)
			{
                // Every failure is wrapped with the connection ID and the rewritten command text.
                // cmdString is still empty if the failure happened before CreateDbCommand
                // returned.
                throw new StDBException(m_connection.ID, cmdString, e.Message,e);
			}
			finally
			{
	            // Errors from Close are swallowed so that Monitor.Exit always runs and the
	            // connection lock is released.
	            try
				{
	                if (openSingle)
                        conn.Close();
				}
				catch { }
				Monitor.Exit(conn);
            }
			return recordsAffected;
		}
        /// <summary>
        /// Reads one schema-table column for a row. Any exception, such as the column not existing
        /// for this provider, is traced as a warning and gives null, so callers fall back to their
        /// defaults.
        /// </summary>
        public object GetSchemaValue(DataRowView dr, string paramValue)
        {
            try
            {
                return dr[paramValue];
            }
            catch (Exception e)
            {
                StTracer.Trace(LogType.warning, -1L, -1, StResourceMgr.GetString("Error to retrieve parameter: ")+paramValue + "-> " + e.Message);
                return null;
            }
        }
        public void Fill(StDBQuery query, long maxRows)
		{
			if(m_connection == null)
			{
                throw new StDBException(0, "", StResourceMgr.GetString("Invalid.Connection.Cannot.Execute.Commmand"));
			}
			// Fill works like Execute for locking and opening, but reads rows into query. At most
			// maxRows rows are read, and a negative maxRows means no limit.
			StDBProvider provider = m_connection.Provider;
			IDbConnection conn = m_connection.IDbConnection;
            if (conn == null)
            {
                throw new StDBException(m_connection.ID, "", StResourceMgr.GetString("Invalid.Connection.Cannot.Execute.Commmand"));
			}
			Monitor.Enter(conn);
			bool openSingle = false;
            string cmdString = "";
			try
			{
				using (IDbCommand dbCmd = CreateDbCommand(conn))
				{
                    if (dbCmd == null)
                    {
                        throw new StDBException(m_connection.ID, "", StResourceMgr.GetString("Invalid.Commmand"));
                    }
                    cmdString = dbCmd.CommandText;
                    openSingle = 
					    conn.State == System.Data.ConnectionState.Closed || 
					    conn.State == System.Data.ConnectionState.Broken;  
                    if (openSingle) 
                    {
                        try 
                        {
                            conn.Open();
                            m_connection.LogConnectionString(LogType.trace, "Open Database Connection", "Success", conn.ConnectionString);                         
                        }
                        catch (Exception ex) 
                        {
                            m_connection.LogConnectionString(LogType.error, "Could not open connection.", ex.ToString(), conn.ConnectionString); 
                            throw ex;
                        } 
                    }
                    // KeyInfo makes the provider fill key and hidden-column information in the
                    // schema table, which is read for IsKey and IsHidden.
                    using(IDataReader reader = dbCmd.ExecuteReader(CommandBehavior.KeyInfo))
				    {
					    DataTable schema = reader.GetSchemaTable();
					    if (schema == null)
                        {
                            StDB.Log(LogType.warning, "Could not retrive the table schema."); 
                        }

                        DataView view = new DataView(schema);
					    // Columns are visited in ColumnOrdinal order. With a null schema the
					    // warning above is logged and no sort is applied.
					    if (schema != null) view.Sort = "ColumnOrdinal";
					    ArrayList cols = new ArrayList();
					    ArrayList order = new ArrayList();
					    // Search thought view looking for non-hidden columns
					    foreach(DataRowView drv in view)
					    {
                            // Each flag read below falls back to a default when the schema value
                            // is missing or not of the expected type: IsHidden false, ColumnSize
                            // 0, AllowDBNull false, IsKey false, IsReadOnly false, ColumnOrdinal
                            // 0.
                            bool bIsHidden = (GetSchemaValue(drv, "IsHidden") is bool) ? (bool)GetSchemaValue(drv, "IsHidden") : false;
                            
                            if(!bIsHidden)
						    {
							    StDBColumn column = new StDBColumn();
							    column.Name = GetSchemaValue(drv, "ColumnName") as string;
							    column.Type = provider.GetStType(drv["DataType"] as Type);
                                column.MaxSize = (GetSchemaValue(drv, "ColumnSize") is int) ? (int)GetSchemaValue(drv, "ColumnSize") : 0;
                                column.IsNullable = (GetSchemaValue(drv, "AllowDBNull") is bool) ? (bool)GetSchemaValue(drv, "AllowDBNull") : false;
                                column.IsPrimaryKey = (GetSchemaValue(drv, "IsKey") is bool) ? (bool)GetSchemaValue(drv, "IsKey") : false;
                                column.IsReadOnly = (GetSchemaValue(drv, "IsReadOnly") is bool) ? (bool)GetSchemaValue(drv, "IsReadOnly") : false;
                                order.Add((GetSchemaValue(drv, "ColumnOrdinal") is int) ? (int)GetSchemaValue(drv, "ColumnOrdinal") : 0);
                            
                                Object o = drv["ProviderType"];
							    cols.Add(column);
						    }
					    }

					    // Arrange data in correct order
					    StDBColumn[] columns = (StDBColumn[]) cols.ToArray(typeof(StDBColumn));
                        _ = (int[]) order.ToArray(typeof(int));

                        // The column list is set on the query before any row is added.
                        query.SetColumns(columns);
                        int row = 0;
                        int cnt = columns.Length;
                        // A negative maxRows means no limit. For example, -1 becomes int.MaxValue.
                        if (maxRows < 0)
                        {
                            maxRows = int.MaxValue;
                        }
					    // The row limit is checked before Read, so no extra row is fetched. With
					    // maxRows 2 the loop reads when row is 0 and 1, and stops at 2 without
					    // calling Read. With maxRows 0 no rows are read.
					    while(row++ < maxRows && reader.Read())
					    {
						    object[] data = new object[cnt];
						    for(int col = 0; col < cnt; col++)
						    {
							    // Values are read by position 0 to cnt-1, one slot for each entry
							    // in columns.
							    data[col] = reader.GetValue(col);
							    // DBNull is turned into null first, so the conversions below skip
							    // null values.
							    if(data[col] == DBNull.Value)
							    {
								    data[col] = null;
							    }
							    switch(columns[col].Type)
							    {
								    // BOOLEAN values are stored as Int32 too, so true becomes 1
								    // and false becomes 0.
								    case StDBType.BOOLEAN:
								    case StDBType.INTEGER:
                                        if (data[col] != null)
                                        {
                                            data[col] = Convert.ToInt32(data[col]);
                                        }
                                        break;
                                    case StDBType.REAL:
                                        if (data[col] != null)
                                            data[col] = Convert.ToDouble(data[col]);
                                        break;
								    case StDBType.STRING:
                                        if (data[col] != null)
                                            data[col] = Convert.ToString(data[col]);
                                        break;
								    case StDBType.DATETIME:
                                        if (data[col] != null)
                                            data[col] = Convert.ToDateTime(data[col]);
                                        break;
							    }
						    }
						    query.AddDataRow(data);
                        }
                        reader.Close();
				    }
				}
			}
			catch(Exception e)
			{
                m_connection.Log(LogType.trace, "Exception in StDBCommand.Fill", e.Message); 
				// An StDBException raised inside the try is rethrown unchanged; any other
				// exception is wrapped with the connection ID and command text.
				if(e is StDBException) throw;
                throw new StDBException(m_connection.ID, cmdString, e.Message, e);
			}
			finally
			{
				try
				{
					if (openSingle)
						conn.Close();
				}
				catch { }
				Monitor.Exit(conn);
			}
		}
		/// <summary>
		/// Builds one provider parameter named with the provider's placeholder for index. It
		/// prefers the (string, object) constructor, which sets only the name and value. If that
		/// constructor is missing or its call throws, it uses CreateParameter and also sets DbType
		/// from the StDBType.
		/// </summary>
		private IDbDataParameter GetDataParameter(IDbCommand dbCmd,int index, StDBParam par)
		{
			IDbDataParameter par1 = null;
			if(m_paramConstructor == null)
			{
				IDbDataParameter dbPar = dbCmd.CreateParameter();
				m_paramConstructor = dbPar.GetType().GetConstructor(new Type[]{ typeof(string), typeof(Object) });
			}
			if(m_paramConstructor != null)
			{
				try
				{
					par1 = (IDbDataParameter)m_paramConstructor.Invoke(new object[]
						{
							m_connection.Provider.GetParam(index,true),// name
                            (par.Value == null) ? DBNull.Value : par.Value // value
						});	
					return par1;
				}
				catch
				{
					// Could not use constructor
				}
			}
			// Reached when there is no usable constructor or its Invoke threw. Unlike the
			// constructor path, this path sets DbType from the provider's mapping of par.Type.
			par1 = dbCmd.CreateParameter();
			par1.ParameterName = m_connection.Provider.GetParam(index,true);
			par1.DbType = m_connection.Provider.GetDbType(par.Type);
			par1.Value = (par.Value == null) ? DBNull.Value : par.Value;

            // For a SqlClient parameter holding DBNull, SqlDbType is forced to VarChar after
            // DbType is set.
            if (par1.Value == DBNull.Value && par1 is System.Data.SqlClient.SqlParameter)
            {
                ((System.Data.SqlClient.SqlParameter)par1).SqlDbType = System.Data.SqlDbType.VarChar;
            }
            return par1;
        }
	}
}
