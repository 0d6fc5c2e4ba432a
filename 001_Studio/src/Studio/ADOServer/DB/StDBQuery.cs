using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;

namespace Studio.ADOServer.DB
{
    /// <summary>
    /// This class stores a set of records read from the database.
    /// </summary>
    internal class StDBQuery
    {
        internal StDBQuery(StDBConnection connection)
        {
            m_columns = new StDBColumn[0];
            m_keyCount = 0;
            m_rows = new ArrayList();
            m_connectionID = connection.ID;
            m_queryType = StDBQueryType.SqlSelect;
            m_tableName = "";
            m_delimitersDisabled = connection.Config.DelimitersDisabled;
            m_LastActivity = DateTime.Now;
        }

        ~StDBQuery()
        {
            Clear();
        }

        internal StDBColumn[] Columns
        {
            get 
            {
                if (m_visibleColumns >= m_columns.Length)
                    return m_columns;
                StDBColumn[] rValue = new StDBColumn[m_visibleColumns];
                for(int i = 0; i < m_visibleColumns; i++)
                    rValue[i] = m_columns[i];
                return rValue;
            }
        }

        internal void SetColumns(StDBColumn[] columns)
        {
            m_columns = columns;
            m_keyCount = 0;
            for(int i = 0; i < m_columns.Length; i++)
                if (m_columns[i].IsPrimaryKey)
                    m_keyCount++;
        }

        internal void AddDataRow(object[] row)
        {
            m_LastActivity = DateTime.Now;
            m_rows.Add(row);
        }

        public StDBQueryType QueryType
        {
            get { return m_queryType; }
        }

        public DateTime LastActivity
        {
            get { return m_LastActivity; }
        }

        /// <summary>
        /// Fills in the query from a table.
        /// </summary>
        /// <param name="tableName">Name of the table</param>
        /// <param name="columns">Desired columns to return.</param>
        /// <param name="tableFilter">Optional: A "where" clause that filters the data.</param>
        /// <param name="tableOrder">Optional: An "order by" clause that sorts the data.</param>
        /// <param name="pars">Optional: A list of parameters</param>
        /// <param name="maxRows">Maximum rows to fill in. Pass a zero to fill all rows up to the engines internal limit.</param>
        public void Fill(string tableName, string[] columns, string tableFilter, string tableOrder, StDBParam[] pars, long maxRows)
        {
            //Build our select command
            PrepareCommands(tableName, columns, tableFilter, tableOrder, pars);
            m_tableName = tableName;
            m_queryType = StDBQueryType.Table;
            DoFill(m_tableSelectCommand, pars, maxRows);

            // If columns were passed in, then set the number of visible columns.
            if (columns != null && columns.Length > 0)
                m_visibleColumns = columns.Length;
            else
                m_visibleColumns = m_columns.Length;

            // As a convenience, set the column name that the user can change.
            if (columns != null && m_columns.Length == columns.Length)
                for(int i = 0; i < m_columns.Length; i++)
                    m_columns[i].Name = columns[i];
        }

        /// <summary>
        /// Queries the database table based on the SQL passed in.
        /// </summary>
        /// <param name="sqlCommand">SQL command the user wants to use to select the data.</param>
        /// <param name="pars">Optional: Parameters to bind with SQL statement</param>
        /// <param name="maxRows">Maximum number of rows to query.</param>
        public void Fill(string sqlCommand, StDBParam[] pars, long maxRows)
        {
            m_queryType = StDBQueryType.SqlSelect;
            DoFill(sqlCommand, pars, maxRows);
            m_visibleColumns = m_columns.Length;
        }

        /// <summary>
        /// Clears out all elements in the query.
        /// </summary>
        public void Clear()
        {
            m_rows.Clear();
            m_columns = new StDBColumn[0];
            m_tableName = "";
            m_queryType = StDBQueryType.SqlSelect;
        }

        /// <summary>
        /// Gets the number of rows in the query.
        /// </summary>
        public int RowCount
        {
            get { return m_rows.Count; }
        }

        /// <summary>
        /// Gets the query SQL string
        /// </summary>
        public string SQL
        {
            get { return m_SQL; }
        }

        /// <summary>
        /// Gets the row as an array of objects.
        /// </summary>
        /// <param name="index">Zero based index of the row to get.</param>
        /// <returns>Array of object values containing the columns for the desired row.</returns>
        public object[] GetRowArray(int index)
        {
            m_LastActivity = DateTime.Now;
            if (index > -1 && index < m_rows.Count)
            {
                object[] rValue = (object[])m_rows[index];
                if (m_visibleColumns >= rValue.Length)
                    return rValue;
                object[] visibleColValue = new object[m_visibleColumns];
                for(int i = 0; i < m_visibleColumns && i < rValue.Length; i++)
                    visibleColValue[i] = rValue[i];
                return visibleColValue;
            }
            return null;
        }

        /// <summary>
        /// Adds a row to the end of the query.
        /// </summary>
        /// <param name="rowNum">Zero-based row number where the new row will be added.</param>
        /// <param name="columnIndexes">Zero-based index of the columns to change.</param>
        /// <param name="columnValues">Value to set each column to.</param>
        public int AddRow(int rowNum, int[] columnIndexes, object[] columnValues)
        {
            m_LastActivity = DateTime.Now;
            throw new StDBException(m_connectionID, null, StResourceMgr.GetString("Unsupported.Command"));
        }

        /// <summary>
        /// Changes a row in the query.
        /// </summary>
        /// <param name="rowNum">Zero-based row number to change</param>
        /// <param name="columnIndexes">Zero-based index of the columns to change.</param>
        /// <param name="columnValues">Value to set each column to.</param>
        public void ChangeRow(int rowNum, int[] columnIndexes, object[] columnValues)
        {
            m_LastActivity = DateTime.Now;
            if (m_queryType != StDBQueryType.Table || columnIndexes.Length == 0)
                throw new StDBException(m_connectionID, null, StResourceMgr.GetString("Invalid.Cursor.For.Update"));
            if (rowNum < 0 || rowNum >= m_rows.Count)
                throw new StDBException(m_connectionID, null, StResourceMgr.GetString("Invalid.Row.For.Update"));
            StDBConnection connection = StDBConnectionManager.GetConnection(m_connectionID);
            if (connection == null)
                throw new StDBException(m_connectionID, null, StResourceMgr.GetString("Invalid.Cursor.For.Update"));

            //Get the row we are changing.
            object[] rowValues = (object[])m_rows[rowNum];
            StDBProvider provider = connection.Provider;

            //Do the update
            ArrayList pars = new ArrayList();
            StringBuilder builder = new StringBuilder();
            builder.Append("UPDATE " + provider.GetTable(m_tableName, m_delimitersDisabled) + " SET ");
            int nUpdatedColumns = 0;
            for(int i = 0; i < columnIndexes.Length; i++)
            {
                if (columnIndexes[i] < 0 || columnIndexes[i] >= m_visibleColumns)
                    throw new StDBException(m_connectionID, null, StResourceMgr.GetString("Invalid.Row.For.Update") + ": " + columnIndexes[i].ToString());
                if (!m_columns[columnIndexes[i]].IsReadOnly)
                {
                    if (nUpdatedColumns > 0)
                        builder.Append(", ");
                    builder.Append(provider.GetColumn(m_columns[columnIndexes[i]].Name, m_delimitersDisabled) + " = @Value" + i.ToString());
                    pars.Add(new StDBParam("@Value" + i.ToString(), m_columns[columnIndexes[i]].Type, columnValues[i]));
                    nUpdatedColumns++;
                }
            }
            if (nUpdatedColumns == 0)
                throw new StDBException(m_connectionID, null, StResourceMgr.GetString("ReadOnly.Columns.For.Update"));
            builder.Append(" WHERE (");
            int keyCount = 0;
            for(int i = 0; i < m_columns.Length; i++)
            {
                if (m_columns[i].IsPrimaryKey || m_keyCount == 0 || connection.Config.PrimaryKeyDisabled)
                {
                    if (keyCount > 0)
                        builder.Append(" AND ");
                    builder.Append(provider.GetColumn(m_columns[i].Name, m_delimitersDisabled) + " = @Key" + i.ToString());
                    pars.Add(new StDBParam("@Key" + i.ToString(), m_columns[i].Type, rowValues[i]));
                    keyCount++;
                }
            }
            builder.Append(") ");
            StDBCommand command = new StDBCommand(connection, builder.ToString(), (StDBParam[])pars.ToArray(typeof(StDBParam)));
            int nRows = command.Execute();

            //If the update was successful, change what we have here.
            if (nRows > 0)
                for(int i = 0; i < columnIndexes.Length; i++)
                    rowValues[columnIndexes[i]] = columnValues[i];
        }

        /// <summary>
        /// Deletes a row from the query.
        /// </summary>
        /// <param name="rowNum">Zero-based row number to delete.</param>
        public void DeleteRow(int rowNum)
        {
            m_LastActivity = DateTime.Now;
            if (m_queryType != StDBQueryType.Table)
                throw new StDBException(m_connectionID, null, StResourceMgr.GetString("Invalid.Cursor.For.Delete"));
            if (rowNum < 0 || rowNum >= m_rows.Count)
                throw new StDBException(m_connectionID, null, StResourceMgr.GetString("Invalid.Row.For.Delete"));
            StDBConnection connection = StDBConnectionManager.GetConnection(m_connectionID);
            if (connection == null)
                throw new StDBException(m_connectionID, null, StResourceMgr.GetString("Invalid.Cursor.For.Delete"));
            
            //Get the row we are deleting.
            object[] rowValues = (object[])m_rows[rowNum];
            StDBProvider provider = connection.Provider;

            //Do the delete
            StringBuilder builder = new StringBuilder();
            builder.Append("DELETE FROM " + provider.GetTable(m_tableName, m_delimitersDisabled) + " WHERE (");
            int keyCount = 0;
            for(int i = 0; i < m_columns.Length; i++)
            {
                if (m_columns[i].IsPrimaryKey || m_keyCount == 0 || connection.Config.PrimaryKeyDisabled)
                {
                    if (keyCount > 0)
                        builder.Append(" AND ");
                    builder.Append(provider.GetColumn(m_columns[i].Name, m_delimitersDisabled) + " = @Key" + i.ToString());
                    keyCount++;
                }
            }
            builder.Append(") ");
            StDBParam[] pars = new StDBParam[keyCount];
            int parIndex = 0;
            for(int i = 0; i < m_columns.Length; i++)
            {
                if (m_columns[i].IsPrimaryKey || m_keyCount == 0 || connection.Config.PrimaryKeyDisabled)
                    pars[parIndex++] = new StDBParam("@Key" + i.ToString(), m_columns[i].Type, rowValues[i]);
            }
            StDBCommand command = new StDBCommand(connection, builder.ToString(), pars);
            int nRows = command.Execute();

            //If the delete was successful, remove the row in our local data.
            if (nRows > 0)
                m_rows.RemoveAt(rowNum);
        }

        /// <summary>
        /// Called by either of the Fill methods.  Fills in the query based on an SQL command.
        /// </summary>
        /// <param name="sqlCommand">SQL command the user wants to use to select the data.</param>
        /// <param name="pars">Optional: Parameters to bind with SQL statement</param>
        /// <param name="maxRows">Maximum number of rows to query.</param>
        private void DoFill(string sqlCommand, StDBParam[] pars, long maxRows)
        {
            m_LastActivity = DateTime.Now;
            m_rows.Clear();
            m_columns = new StDBColumn[0];
            StDBConnection connection = StDBConnectionManager.GetConnection(m_connectionID);
            if (connection == null)
                return;
            StDBCommand command = new StDBCommand(connection, sqlCommand, pars);
            command.Fill(this, maxRows);
            m_SQL = sqlCommand;
        }

        /// <summary>
        /// Pre-creates all the commands needed to work with this query.
        /// </summary>
        /// <param name="tableName">Name of the table</param>
        /// <param name="columns">Desired columns to return.</param>
        /// <param name="tableFilter">Optional: A "where" clause that filters the data.</param>
        /// <param name="tableOrder">Optional: An "order by" clause that sorts the data.</param>
        /// <param name="pars">List of parameters to pass using the clauses.</param>
        private void PrepareCommands(string tableName, string[] columns, string tableFilter, string tableOrder, StDBParam[] pars)
        {
            StDBConnection connection = StDBConnectionManager.GetConnection(m_connectionID);
            StDBProvider provider = connection.Provider;

            StDBTable table = StDBTable.GetTableSchema(connection, tableName);

            //Put the hash into one big string
            Hashtable columnsHash = new Hashtable();
            StringBuilder builder = new StringBuilder();
            builder.Append("SELECT ");
            if (columns == null || columns.Length == 0)
            {
                builder.Append("*");
            }
            else
            {
                bool bFirst = true;
                for(int i = 0; i < columns.Length; i++)
                {
                    //Append the comma for each colum except for the first one
                    if (!bFirst)
                        builder.Append(", ");
                    if (table.HasColumn(columns[i]))
                    {
                        builder.Append(provider.GetColumn(columns[i], m_delimitersDisabled));
                        columnsHash.Add((columns[i].ToUpper()).Trim(), (columns[i].ToUpper()).Trim());
                    }
                    else
                        builder.Append(columns[i]);

                    // Turn off first time flag in case there are no other new columns to possibly add.
                    bFirst = false;
                }
                //The binding on the lot object requires us to add the key columns even
                //if they were not called out by the user.
                for(int i = 0; i < table.ColumnCount; i++)
                {
                    StDBColumn col = table.GetColumn(i);
                    string colName = (col.Name.ToUpper()).Trim();
                    if (col.IsPrimaryKey && !columnsHash.ContainsKey(colName))
                    {
                        //Append the comma for each colum except for the first one
                        if (!bFirst)
                            builder.Append(", ");
                        builder.Append(provider.GetColumn(col.Name, m_delimitersDisabled));
                        bFirst = false;
                    }
                }
            }
            builder.Append(" FROM " + provider.GetTable(tableName, m_delimitersDisabled));
            if (tableFilter != null && tableFilter.Trim().Length > 0)
            {
                builder.Append(" WHERE ");
                builder.Append(tableFilter);
                builder.Append(" ");
            }   
            if (tableOrder != null && tableOrder.Trim().Length > 0)
            {
                builder.Append(" ORDER BY ");
                builder.Append(tableOrder);
            }
            m_tableSelectCommand = builder.ToString();
        }

        private int m_visibleColumns = -1;
        private StDBQueryType m_queryType;
        private string m_tableName;
        private string m_SQL;
        private StDBColumn[] m_columns;
        private int m_keyCount;
        private ArrayList m_rows;
        private int m_connectionID;
        private string m_tableSelectCommand;
        private bool m_delimitersDisabled;
        private DateTime m_LastActivity = DateTime.MinValue;

    }
}
