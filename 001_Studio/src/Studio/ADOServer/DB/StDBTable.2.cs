/*
 * Describes a database table's columns, reads that description from a live connection, and issues
 * the CREATE, ALTER, DROP and INSERT statements built from it. GetTableSchema runs a query that
 * returns no rows but asks for schema and key info, then caches the result in a static table keyed
 * by connection string and provider-formatted table name. Both of its return paths hand out
 * clones, so callers never hold the cached instance. CreateTable and DropTable read that schema to
 * decide what to do or whether a drop worked; passing refresh bypasses the cache. TableInsert
 * builds one parameterised statement and runs it once per row, and every statement gets its name
 * quoting and type mapping from the connection's provider.
 */
using System;
using System.Windows;
using System.Data;
using System.Collections;
using System.Text;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
	/// <summary>
	/// Represents a database table
	/// </summary>
	internal class StDBTable
	{
		/// <summary>
		/// Number of key columns counted when the schema was read; Clone copies it along with the
		/// columns.
		/// </summary>
		private int m_keyCount;
		/// <summary>
		/// Columns in ordinal order as listed by the provider's schema table; a new instance starts
		/// with an empty array rather than null.
		/// </summary>
		private StDBColumn[] m_columns; 
		/// <summary>
		/// Shared by all callers; the key is connection string + "|" + provider-formatted table
		/// name, and the value is the master StDBTable, which is only ever returned as a clone.
		/// </summary>
		private static Hashtable m_storedSchemas = new Hashtable();

		public StDBTable()
		{
			m_columns = new StDBColumn[0];
		}

        /// <summary>
        /// Matches names ignoring case and surrounding spaces, e.g. " id " matches a column named
        /// "ID".
        /// </summary>
        public bool HasColumn(string name)
        {
            for (int i = 0; i < m_columns.Length; i++)
            {
                if (m_columns[i].Name.ToUpper().Trim() == name.ToUpper().Trim())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null instead of throwing for an index outside 0..ColumnCount-1, so loops should
        /// be bounded by ColumnCount.
        /// </summary>
        public StDBColumn GetColumn(int index)
        {
            if (index > -1 && index < m_columns.Length)
            {
                return m_columns[index];
            }

            return null;
        }

        public int ColumnCount
        {
            get
            {
                return m_columns.Length;
            }
        }

		/// <summary>
		/// Gets the Schema associated with a particular table
		/// </summary>
		/// <param name="conn">Connection</param>
		/// <param name="tableName">Table Name</param>
		/// <returns>Schema</returns>
		public static StDBTable GetTableSchema(StDBConnection connection, string tableName)
		{
            // Uses the cached schema when one exists.
            return GetTableSchema(connection, tableName, false);
		}

        /// <summary>
        /// Gets the Schema associated with a particular table
        /// </summary>
        /// <param name="conn">Connection</param>
        /// <param name="tableName">Table Name</param>
        /// <returns>Schema</returns>
        public static StDBTable GetTableSchema(StDBConnection connection, string tableName, bool refresh)
        {
            // The key is rebuilt from the same three parts on every lookup, so a different
            // connection string text or delimiter setting gives a cache miss.
            if (m_storedSchemas.ContainsKey(connection.Config.ConnectionString + "|" + connection.Provider.GetTable(tableName, connection.Config.DelimitersDisabled)))
            {
                if (refresh == false)
                {
                    StDBTable schema = (StDBTable)m_storedSchemas[connection.Config.ConnectionString + "|" + connection.Provider.GetTable(tableName, connection.Config.DelimitersDisabled)];
                    // Returned as a clone so the caller gets its own column array and cannot
                    // replace entries in the cached one.
                    return (StDBTable)schema.Clone();
                }
            }

            // The 1=2 predicate makes the query return no rows, so only column metadata comes
            // back.
            string sql = "select * from " + connection.Provider.GetTable(tableName, connection.Config.DelimitersDisabled) + " where 1=2";


            IDbConnection conn = connection.IDbConnection;
            using (IDbCommand command = conn.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                // Records whether this call opened the connection, so the finally block closes
                // only connections it opened and leaves a caller's open connection open.
                bool mustOpen = (conn.State == System.Data.ConnectionState.Closed) || (conn.State == System.Data.ConnectionState.Broken);

                try
                {
                    // Open the connection if necessary
                    if (mustOpen)
                    {
                        try
                        {
                            conn.Open();
                            connection.LogConnectionString(LogType.trace, "Open Database Connection", "Success", conn.ConnectionString);
                        }
                        catch (Exception ex)
                        {
                            // The failure is logged with the connection string and rethrown into
                            // the outer catch, which turns it into a null result.
                            connection.LogConnectionString(LogType.error, "Could not open connection.", (ex).ToString(), conn.ConnectionString);
                            throw ex;
                        }
                    }

                    // SchemaOnly combined with KeyInfo makes the provider fill in column metadata
                    // including the IsKey flag.
                    using (IDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                    {
                        DataTable dt = reader.GetSchemaTable();
                        DataView dv = new DataView(dt);

                        // Sorting by ColumnOrdinal keeps m_columns in table column order, whatever
                        // order the provider lists the rows in.
                        dv.Sort = "ColumnOrdinal";

                        // All columns will have ordinal 0, 1, 2,...
                        ArrayList columns = new ArrayList();
                        ArrayList cols = new ArrayList();

                        int nKeyCount = 0;
                        foreach (DataRowView drv in dv)
                        {
                            StDBColumn col = new StDBColumn();

                            col.Name = drv["ColumnName"] as string;
                            // Maps the CLR type reported by the provider to the Studio column
                            // type.
                            col.Type = connection.Provider.GetStType(drv["DataType"] as Type);
                            col.MaxSize = (int)drv["ColumnSize"];
                            // A DBNull in AllowDBNull is treated as not nullable.
                            col.IsNullable = drv["AllowDBNull"] == DBNull.Value ? false : (bool)drv["AllowDBNull"];
                            // A column is a key only when IsKey is true and primary keys are not
                            // disabled in the configuration; a DBNull IsKey gives false.
                            col.IsPrimaryKey = drv["IsKey"] == DBNull.Value ? false : (bool)drv["IsKey"] && (connection.Config.PrimaryKeyDisabled == false);
                            cols.Add((int)drv["ColumnOrdinal"]);
                            object providerType = drv["ProviderType"];
                            columns.Add(col);

                            if (col.IsPrimaryKey)
                            {
                                nKeyCount++;
                            }
                        }
                        // The reader is closed before the finally block may close the connection.
                        reader.Close();

                        // A table that reports no columns yields null and is not cached.
                        if (columns.Count > 0)
                        {
                            StDBTable schema = new StDBTable();
                            schema.m_columns = (StDBColumn[])(columns.ToArray(typeof(StDBColumn)));
                            schema.m_keyCount = nKeyCount;

                            // Any old entry is removed first because Hashtable.Add throws on a
                            // duplicate key; this is how a refresh replaces a stale schema.
                            if (m_storedSchemas.ContainsKey(connection.Config.ConnectionString + "|" + connection.Provider.GetTable(tableName, connection.Config.DelimitersDisabled)))
                            {
                                m_storedSchemas.Remove(connection.Config.ConnectionString + "|" + connection.Provider.GetTable(tableName, connection.Config.DelimitersDisabled));
                            }
                            m_storedSchemas.Add(connection.Config.ConnectionString + "|" + connection.Provider.GetTable(tableName, connection.Config.DelimitersDisabled), schema);

                            // The stored instance stays private to the cache, and the caller gets
                            // a clone.
                            return (StDBTable)schema.Clone();
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    string s = ex.Message;
                    // Any failure here, including a missing table or a connection that would not
                    // open, drops the cached entry and returns null instead of throwing;
                    // CreateTable and DropTable treat that null as the table not being readable.
                    m_storedSchemas.Remove(connection.Config.ConnectionString + "|" + connection.Provider.GetTable(tableName, connection.Config.DelimitersDisabled));
                    return null;
                }
                finally
                {
                    try
                    {
                        // Close the connection
                        if (mustOpen)
                        {
                            // Errors from closing are swallowed so they do not replace the
                            // method's result.
                            conn.Close();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Creates the table when no schema can be read; otherwise it can add missing columns and a
        /// primary key. It returns true after running CREATE or any ALTER. Bit 1 of nFlags asks for
        /// primary keys and bit 2 asks for comparison with an existing table, e.g. nFlags 3 does
        /// both.
        /// </summary>
        internal static bool CreateTable(StDBConnection connection, string tableName, StDBColumn[] columns, int nFlags)
        {
            // Verify that the array isn't empty
            if (columns.Length == 0)
            {
                throw new StDBException(connection.ID, "", StResourceMgr.GetString("Cannot.Create.Table.Without.Columns"));
            }

            // Verify that the table has a name
            if (tableName.Trim().Length == 0)
            {
                throw new StDBException(connection.ID, "", StResourceMgr.GetString("Cannot.Create.Table.Without.Name"));
            }

            // The configuration can turn primary keys off even when the flag asks for them.
            bool defPrimaryKeys = ((nFlags & 1) > 0) && (connection.Config.PrimaryKeyDisabled == false);
            bool verifyChanges = (nFlags & 2) > 0;

            // Get the current schema. If its null, we will try to create the table
            StDBTable schema = null;
            StDBProvider provider = connection.Provider; 
            try
            {
                // Goes through the cache; a null result or any exception is taken to mean the
                // table does not exist yet.
                schema = StDBTable.GetTableSchema(connection, tableName);
            }
            catch
            {
                schema = null;
            }

            bool delimiters = connection.Config.DelimitersDisabled;

            if (schema == null)
            {
                // Count the number of key columns
                int nKeyCount = 0;

                // For columns A (key) and B this builds CREATE TABLE T( A ta, B tb, PRIMARY KEY(
                // A) ), where ta and tb come from GetSqlType and the names are formatted by the
                // provider.
                string sqlCommand = "CREATE TABLE " + provider.GetTable(tableName, delimiters) + "( ";

                int n;
                for(n=0;n<columns.Length;n++)
                {
                    if(n > 0) sqlCommand += ", ";
                    sqlCommand += provider.GetColumn(columns[n].Name, delimiters) + " ";
                    sqlCommand += provider.GetSqlType(columns[n].Type);

                    // Also, while we loop through the columns count the number of columns
                    // that have the key member set.
                    if (columns[n].IsPrimaryKey) nKeyCount++;
                }

                int i;
                
                if (defPrimaryKeys && nKeyCount > 0)
                {
                    sqlCommand += ", PRIMARY KEY( ";

                    for (i = 0; i<columns.Length; i++)
                    {
                        if (columns[i].IsPrimaryKey)
                        {
                            sqlCommand += provider.GetColumn(columns[i].Name, delimiters);
                            // Counting nKeyCount down shows when the last key column has been
                            // written, so no comma follows it; with keys A and C the count goes 2
                            // to 1 (comma), then 1 to 0 (no comma).
                            --nKeyCount;

                            if (nKeyCount > 0) sqlCommand += ", ";
                        }
                    }
                    sqlCommand += ") ";
                }

                sqlCommand += ") ";

                StDBCommand createTable = new StDBCommand(connection, sqlCommand, null);
                createTable.Execute();

                return true;
            }
            else
            {
                // check columns
                if (verifyChanges)
                {
                    // Set when any ALTER runs; it becomes the return value.
                    bool modification = false;
                    // first, check if we need to add any new columns
                    for (int i = 0; i<columns.Length; i++)
                    {
                        // check if the column is in the table, otherwise add it
                        bool colExists = false;

                        for (int j = 0; j<schema.ColumnCount; j++)
                        {
                            // This name match ignores case but not surrounding spaces.
                            if (schema.GetColumn(j).Name.ToLower() == columns[i].Name.ToLower())
                            {
                                colExists = true;
                                break;
                            }
                        }

                        if (!colExists)
                        {
                            // Each missing column is added with its own ALTER TABLE ... ADD
                            // statement, in the order the columns were given.
                            string addColumnSQL = "ALTER TABLE " + provider.GetTable(tableName, connection.Config.DelimitersDisabled) + " ADD ";
                            
                            addColumnSQL += provider.GetColumn(columns[i].Name, delimiters) + " ";
                            addColumnSQL += provider.GetSqlType(columns[i].Type);

                            StDBCommand addColumnCommand = new StDBCommand(connection, addColumnSQL.ToString(), null);
                            addColumnCommand.Execute();
                            modification = true;
                        }
                    }

                    // reload the schema for better safety
                    try
                    {
                        // refresh=true bypasses the cache so the key checks see the columns just
                        // added; it also overwrites the cached entry.
                        schema = StDBTable.GetTableSchema(connection, tableName, true);
                    }
                    catch
                    {
                        schema = null;
                    }

                    if (defPrimaryKeys)
                    {
                        // When the reloaded schema is null the key checks are skipped, and only
                        // column additions count toward the result.
                        if (schema != null)
                        {
                            // Compares the key counts of the table and the request: if both are
                            // non-zero but different it throws, e.g. a table key (A) against a
                            // requested (A, B); zero on either side passes.
                            int nProvNumPKs = 0;
                            int nPendingNumPKs = 0;
                            // check the primary keys
                            int i;
                            for (i = 0; i<schema.ColumnCount; i++)
                            {
                                if (schema.GetColumn(i).IsPrimaryKey) nProvNumPKs++;
                            }

                            for (i = 0; i<columns.Length; i++)
                            {
                                if (columns[i].IsPrimaryKey) nPendingNumPKs++;
                            }

                            // If they don't match, one is a subset of the other
                            if ((nProvNumPKs > 0 && nPendingNumPKs > 0) && (nProvNumPKs != nPendingNumPKs))
                            {
                                // cannot change primary keys
                                throw new StDBException(connection.ID, "", StResourceMgr.GetString("Primary.Key.Already.Exists") + " " + tableName);
                            }
                            else
                            {
                                // check for matching primary keys
                                for (i = 0; i<schema.m_columns.Length; i++)
                                {
                                    // Checks the first key column of the table by looking for its
                                    // name among all requested columns, key or not; the break
                                    // below ends the scan after that column.
                                    if (schema.m_columns[i].IsPrimaryKey)
                                    {
                                        bool found = false;

                                        for (int n = 0; n<columns.Length; n++)
                                        {
                                            if (columns[n].Name.ToLower() == schema.m_columns[i].Name.ToLower())
                                            {
                                                found = true;
                                                break;
                                            }
                                        }

                                        if (!found)
                                        {
                                            // cannot change primary keys
                                            throw new StDBException(connection.ID, "", StResourceMgr.GetString("Primary.Key.Already.Exists") + " " + tableName);
                                        }

                                        break;
                                    }
                                }

                                // A key is added only to a table that has none; an existing key is
                                // never altered.
                                if (nProvNumPKs == 0 && nPendingNumPKs > 0)
                                {
                                    string addPrimaryKeySql = "ALTER TABLE " + provider.GetTable(tableName, delimiters);
                                    addPrimaryKeySql += " ADD PRIMARY KEY(";

                                    int count = 0;

                                    for (i = 0; i<columns.Length; i++)
                                    {
                                        if (columns[i].IsPrimaryKey)
                                        {
                                            if (count > 0)
                                            {
                                                addPrimaryKeySql += ", ";
                                            }

                                            addPrimaryKeySql += provider.GetColumn(columns[i].Name, delimiters);
                                            count++;
                                        }
                                    }
                                    addPrimaryKeySql += ") ";

                                    StDBCommand addPrimaryKeyCommand = new StDBCommand(connection, addPrimaryKeySql, null);
                                    addPrimaryKeyCommand.Execute();
                                    modification = true;
                                }
                            }
                        }
                    }

                    // False when every requested column already existed and no key was added.
                    return modification;
                }
                else
                {
                    // Without bit 2 an existing table is left unchanged and false is returned.
                    return false;
                }
            }
        }

        internal static bool DropTable(StDBConnection connection, string tableName, int nFlags)
        {
            string dropTableSql = "DROP TABLE " + connection.Provider.GetTable(tableName, connection.Config.DelimitersDisabled);

            StDBCommand dropTableCommand = new StDBCommand(connection, dropTableSql, null);

            // Success means Execute returned zero or more, or else that a fresh schema read now
            // returns null; e.g. -1 from Execute still counts as success if the table can no
            // longer be read.
            int n = dropTableCommand.Execute();
            StDBTable schema = null;
            try
            {
                // When the table is gone, the failed read removes its cached entry, so later
                // lookups do not return the dropped schema.
                schema = StDBTable.GetTableSchema(connection, tableName, true);
            }
            catch
            {
            }

            return n > -1 || schema == null;
        }

        /// <summary>
        /// Inser a row into a table
        /// </summary>
        /// <param name="tableName">The table in which to perform the insert into</param>
        /// <param name="cols">The columns for which the values will be specified</param>
        /// <param name="rows">The values to insert. If only one value set is specified, the rows must be passed in an array of objects</param>
        /// <param name="params">Options for inserting the records</param>
        /// <returns>The number of rows that were inserted</returns>
        internal static int TableInsert(StDBConnection conn, string tableName, string[] cols, object[] rows, int flags)
        {
            // When bit 1 is set, a failing row is skipped and the loop goes on; when it is clear,
            // the first failure is thrown.
            bool stopOnError = (flags & 1) > 0;

            // Invalid arguments return -1 instead of throwing; an empty rows array returns 0.
            if ((conn == null) || (tableName == null) || (tableName.Length == 0) || (cols == null) || (rows == null) || (cols.Length == 0))
                return -1;

            int numRowsInserted = 0;
            StDBProvider provider = conn.Provider;

            StringBuilder sqlString = new StringBuilder("insert into ");
            sqlString.Append(provider.GetTable(tableName, conn.Config.DelimitersDisabled));
            sqlString.Append("(");

            bool delimiters = conn.Config.DelimitersDisabled;

            int n;
            for (n = 0; n<cols.Length; n++)
            {
                if (n > 0) sqlString.Append(",");
                sqlString.Append(provider.GetColumn(cols[n], delimiters));
            }

            sqlString.Append(") values(");

            // No parameters specified
            for (n = 0; n<cols.Length; n++)
            {
                if (n > 0) sqlString.Append(",");
                // Placeholders are numbered by column position, e.g. cols {A, B} gives insert into
                // T(A,B) values(@col0,@col1) once the provider has formatted the names.
                sqlString.Append("@col" + n.ToString());
            }

            sqlString.Append(")");

            // Create an array of actual parameters
            StDBParam[] actualParams = new StDBParam[cols.Length];

            // The same statement text and parameter array serve every row; each row overwrites the
            // parameters by position.
            for (int index = 0; index<rows.Length; index++)
            {
                // Each element of rows must itself be an object[] of values in the order of cols.
                object[] values = (object[])rows[index];

                // Values beyond the number of cols are ignored; each parameter's type comes from
                // the value's runtime type, and null maps to UNKNOWN.
                for (n = 0; (n<values.Length) && (n<cols.Length); n++)
                {
                    // create a new parameter for this column
                    actualParams[n] = new StDBParam("@col" + n.ToString(), values[n] == null ? StDBType.UNKNOWN : provider.GetStType(values[n].GetType()), values[n]);
                }

                try
                {
                    // n stops at values.Length when a row is short, e.g. 2 values for 3 columns
                    // leaves n = 2 and raises Invalid.Number.Of.Columns, which the catch handles
                    // like any other failure.
                    if (n < cols.Length)
                    {
                        throw new StDBException(conn.ID, sqlString.ToString(), StResourceMgr.GetString("Invalid.Number.Of.Columns"));
                    }

                    StDBCommand command = new StDBCommand(conn, sqlString.ToString(), actualParams);
                    int res = command.Execute();
                    // A row counts as inserted only when Execute reports more than zero affected
                    // rows.
                    if (res > 0)
                    {
                        numRowsInserted++;
                    }
                }
                catch (Exception ex)
                {
                    if (!stopOnError)
                    {
                        if (ex is StDBException)
                        {
                            throw ex;
                        }
                        else
                        {
                            // Other exceptions are wrapped together with the SQL text and
                            // connection ID; an StDBException is rethrown as it is.
                            throw new StDBException(conn.ID, sqlString.ToString(), ex.Message, ex);
                        }
                    }
                }
            }

            // Only successful rows are counted, so the result can be lower than rows.Length when
            // failures were skipped.
            return numRowsInserted;
        }

        /// <summary>
        /// Copies the column array but shares the StDBColumn objects themselves.
        /// </summary>
        public object Clone()
		{
			StDBTable ret = new StDBTable();
			ret.m_keyCount = m_keyCount;
			ret.m_columns = new StDBColumn[m_columns.Length];

			for(int n=0;n<m_columns.Length;n++) 
			{
				// assignment is OK - StDBColumn is immutable
				ret.m_columns[n] = m_columns[n];
			}

			return ret;
		}
	}
}
