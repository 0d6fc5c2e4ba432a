/*
 * Holds the result of one server-side query: column descriptions and rows stored as object arrays,
 * tied to its connection by ID. Fill either runs an SQL text or builds a SELECT for a table. Only
 * the table form sets QueryType to Table, which ChangeRow and DeleteRow require before they build
 * parameterized UPDATE or DELETE statements keyed on primary key columns. SetColumns and
 * AddDataRow are how results are loaded; DoFill clears both before passing the query to
 * StDBCommand.Fill. LastActivity is refreshed on fills, row reads and row changes.
 */
using System;
using System.Data;
using System.Collections;

namespace Studio.ADOServer.DB
{
	internal class StDBQuery
	{
		/// <summary>
		/// Only the connection ID and its DelimitersDisabled setting are kept. Later operations
		/// look the connection up again through StDBConnectionManager and fail or return early if
		/// it is gone.
		/// </summary>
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

		/// <summary>
		/// Returns only the first m_visibleColumns columns. The hidden ones at the end are primary
		/// key columns that PrepareCommands added but the caller did not ask for; for example,
		/// asking for 2 columns of a table keyed on ID selects 3 columns and shows 2. When every
		/// column is visible, the stored array itself is returned rather than a copy.
		/// </summary>
		internal StDBColumn[] Columns
		{
			get
			{ 
				if(m_visibleColumns >= m_columns.Length)
				{
					return m_columns;
				}
				StDBColumn[] cols = new StDBColumn[m_visibleColumns];
				for(int i=0; i<m_visibleColumns; i++)
				{
					cols[i] = m_columns[i];
				}
				return cols;
			}
		}

		/// <summary>
		/// m_keyCount stays 0 when no column is a primary key. ChangeRow and DeleteRow then match a
		/// row on every column.
		/// </summary>
		internal void SetColumns(StDBColumn[] columns)
		{
			m_columns = columns;
			m_keyCount = 0;
			for(int i=0; i<m_columns.Length; i++)
			{
				if(m_columns[i].IsPrimaryKey)
				{
					m_keyCount++;
				}
			}
		}

		internal void AddDataRow(object[] row)
		{
			m_LastActivity = DateTime.Now;
			m_rows.Add(row);
		}

		//***************************************** public stuff

		public StDBQueryType QueryType
		{
			get	{ return m_queryType; }
		}

		public DateTime LastActivity
		{
			get
			{
				return m_LastActivity;
			}
		}

		/// <summary>
		/// PrepareCommands must run first, because it builds m_tableSelectCommand, which DoFill
		/// then executes.
		/// </summary>
		public void Fill(string tableName, string[] columns, string tableFilter, string tableOrder, StDBParam[] pars, long maxRows)
		{
			PrepareCommands(tableName, columns, tableFilter, tableOrder, pars);
			m_tableName = tableName;
			m_queryType = StDBQueryType.Table;
			DoFill(m_tableSelectCommand, pars, maxRows);
			if(columns != null && columns.Length > 0)
			{
				// The visible count is the number of requested columns, which hides any key
				// columns appended after them.
				m_visibleColumns = columns.Length;
			}
			else
			{
				m_visibleColumns = m_columns.Length;
			}
			// Columns are renamed to the caller's spelling only when no extra key columns were
			// appended, so that the counts line up one to one.
			if(columns != null && m_columns.Length == columns.Length)
			{
				for(int i=0; i<m_columns.Length; i++)
				{
					m_columns[i].Name = columns[i];
				}
			}
		}

		public void Fill(string sqlCommand, StDBParam[] pars, long maxRows)
		{
			m_queryType = StDBQueryType.SqlSelect;
			DoFill(sqlCommand, pars, maxRows);
			m_visibleColumns = m_columns.Length;
		}

		/// <summary>
		/// m_visibleColumns is left unchanged here; the next Fill sets it again.
		/// </summary>
		public void Clear()
		{
			m_rows.Clear();
			m_columns = new StDBColumn[0];
			m_tableName = "";
			m_queryType = StDBQueryType.SqlSelect;
		}

		public int RowCount
		{
			get
			{ 
				return m_rows.Count;
			}
		}

		public string SQL
		{
			get
			{
				return m_SQL;
			}
		}

		/// <summary>
		/// An index out of range gives null rather than an error. When the row has no hidden
		/// columns, the stored array itself is returned, so changes made by the caller reach the
		/// cached row.
		/// </summary>
		public object[] GetRowArray(int index)
		{
			m_LastActivity = DateTime.Now;
			if(index > -1 && index < m_rows.Count)
			{ 
				object[] row = (object[])m_rows[index];
				if(m_visibleColumns >= row.Length)
				{
					return row;
				}
				object[] row2 = new object[m_visibleColumns];
				for(int i=0; i<m_visibleColumns && i<row.Length; i++)
				{
					row2[i] = row[i];
				}
				return row2;
			}
			else
			{
				return null;
			}
		}

		//! Add a new row to DB table
		public int AddRow(int rowNum, int[] columnIndexes, object[] columnValues)
		{
			// The activity time is updated, and then the unsupported-command error is thrown, so
			// rows cannot be added through a query.
			m_LastActivity = DateTime.Now;
			throw new StDBException(m_connectionID, null, 
				StResourceMgr.GetString("Unsupported.Command"));
		}

		//! Change selected row in table by key
		public void ChangeRow(int rowNum, int[] columnIndexes, object[] columnValues)
		{
			m_LastActivity = DateTime.Now;
			// columnIndexes and columnValues are parallel arrays: columnValues[i] is the new value
			// for column columnIndexes[i].
			if(m_queryType != StDBQueryType.Table || columnIndexes.Length == 0)
			{
				throw new StDBException(m_connectionID, null, 
					StResourceMgr.GetString("Invalid.Cursor.For.Update"));
			}
			if(rowNum < 0 || rowNum >= m_rows.Count)
			{
				throw new StDBException(m_connectionID, null, 
					StResourceMgr.GetString("Invalid.Row.For.Update"));
			}
			StDBConnection connection = StDBConnectionManager.GetConnection(m_connectionID);
			if(connection == null)
			{
				throw new StDBException(m_connectionID, null, 
					StResourceMgr.GetString("Invalid.Cursor.For.Update"));
			}
			object[] row = (object[])m_rows[rowNum];
			StDBProvider provider = connection.Provider;

            //Build parameterized UPDATE statement 'UPDATE table SET cols WHERE key_cols'

			ArrayList pars = new ArrayList();
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("UPDATE " + provider.GetTable(m_tableName, m_delimitersDisabled) + " SET ");

			int nRW = 0; 
			for(int i=0; i<columnIndexes.Length; i++)
			{
				// Only visible columns may be set, so hidden key columns cannot be changed through
				// this method.
				if(columnIndexes[i] < 0 || columnIndexes[i] >= m_visibleColumns)
				{
					throw new StDBException(m_connectionID, null, 
						StResourceMgr.GetString("Invalid.Row.For.Update") + ": " + columnIndexes[i].ToString());
				}
				// Read-only columns are skipped without error; only when every requested column is
				// read-only is the error at nRW == 0 raised.
				if(!m_columns[columnIndexes[i]].IsReadOnly)
				{
					if(nRW>0) sb.Append(", ");
					// The placeholder number is the position in columnIndexes, not the column
					// index. For indexes {4, 1}, it writes "Col4 = @Value0, Col1 = @Value1".
					sb.Append(provider.GetColumn(m_columns[columnIndexes[i]].Name, m_delimitersDisabled) + " = @Value" + i);
					pars.Add(new StDBParam("@Value"+i, m_columns[columnIndexes[i]].Type, columnValues[i]));
					nRW++;
				}
			}
			if(nRW == 0)
			{
				throw new StDBException(m_connectionID, null, 
					StResourceMgr.GetString("ReadOnly.Columns.For.Update"));
			}

			sb.Append(" WHERE (");
			int n = 0;
			for(int i=0; i<m_columns.Length; i++)
			{
				// The key values come from the cached row, so the row is found by its values as
				// they were when it was read. With key ID at index 0 the statement becomes "UPDATE
				// T SET Name = @Value0 WHERE (ID = @Key0) ".
				if(m_columns[i].IsPrimaryKey 
					|| m_keyCount == 0 || connection.Config.PrimaryKeyDisabled)
				{
					if(n>0) sb.Append(" AND ");
					sb.Append(provider.GetColumn(m_columns[i].Name, m_delimitersDisabled) + " = @Key" +i);
					pars.Add(new StDBParam("@Key"+i, m_columns[i].Type, row[i]));
					n++;
				}
			}
			sb.Append(") ");
			StDBCommand cmd = new StDBCommand(connection, sb.ToString(), (StDBParam[])pars.ToArray(typeof(StDBParam)));
			int res = cmd.Execute();
			// The cached row is updated only when the database reports at least one affected row.
			if(res > 0)
			{
				//Replace changed columns by new values
				for(int i=0; i<columnIndexes.Length; i++)
				{
					row[columnIndexes[i]] = columnValues[i];
				}
			}
		}

		//! Delete selected row from the table
		public void DeleteRow(int rowNum)
		{
			// Row numbers must come from this query's cached rows. A successful delete shifts
			// every later row down by one.
			m_LastActivity = DateTime.Now;
			if(m_queryType != StDBQueryType.Table)
			{
				throw new StDBException(m_connectionID, null, 
					StResourceMgr.GetString("Invalid.Cursor.For.Delete"));
			}
			if(rowNum < 0 || rowNum >= m_rows.Count)
			{
				throw new StDBException(m_connectionID, null, 
					StResourceMgr.GetString("Invalid.Row.For.Delete"));
			}
			StDBConnection connection = StDBConnectionManager.GetConnection(m_connectionID);
			if(connection == null)
			{
				throw new StDBException(m_connectionID, null, 
					StResourceMgr.GetString("Invalid.Cursor.For.Delete"));
			}
			object[] row = (object[])m_rows[rowNum];
			StDBProvider provider = connection.Provider;

            //Build parameterized DELETE statement 'DELETE FROM table WHERE key_cols'

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("DELETE FROM " + provider.GetTable(m_tableName, m_delimitersDisabled) + " WHERE (");
			int n = 0;
			for(int i=0; i<m_columns.Length; i++)
			{
				if(m_columns[i].IsPrimaryKey 
					|| m_keyCount == 0 || connection.Config.PrimaryKeyDisabled)
				{
					if(n>0) sb.Append(" AND ");
					sb.Append(provider.GetColumn(m_columns[i].Name, m_delimitersDisabled) + " = @Key" +i);
					n++;
				}
			}
			sb.Append(") ");
			// The key columns are counted in the first pass, so this array is sized exactly; the
			// second pass must select the same columns in the same order.
			StDBParam[] pars = new StDBParam[n];
			int p = 0;
			for(int i=0; i<m_columns.Length; i++)
			{
				if(m_columns[i].IsPrimaryKey 
					|| m_keyCount == 0 || connection.Config.PrimaryKeyDisabled)
				{
					pars[p++] = new StDBParam("@Key"+i, m_columns[i].Type, row[i]);
				}
			}
			StDBCommand cmd = new StDBCommand(connection, sb.ToString(), pars);
			// The cached row is removed only when the database reports a deleted row.
			if(cmd.Execute() > 0)
				m_rows.RemoveAt(rowNum);
		}

		//************************************************ Internal stuff

		private StDBQueryType m_queryType;
		private string m_tableName;
		private string m_SQL;
		private StDBColumn[] m_columns;
		private int m_keyCount;
		private ArrayList m_rows;
		private int m_connectionID;
		private string m_tableSelectCommand;
		private bool m_delimitersDisabled;
		/// <summary>
		/// Stays -1 until a Fill sets it.
		/// </summary>
		private int m_visibleColumns = -1;
		private DateTime m_LastActivity = DateTime.MinValue;

		/// <summary>
		/// Rows and columns are cleared before the connection is checked. If the connection is
		/// gone, the query is left empty without an error and m_SQL keeps its old value. m_SQL is
		/// set only after cmd.Fill returns.
		/// </summary>
		private void DoFill(string sqlCommand, StDBParam[] pars, long maxRows)
		{
			m_LastActivity = DateTime.Now;
			m_rows.Clear();
			m_columns = new StDBColumn[0];
			StDBConnection connection = StDBConnectionManager.GetConnection(m_connectionID);
			if(connection == null)
			{
				return;
			}
			StDBCommand cmd = new StDBCommand(connection, sqlCommand, pars);
			cmd.Fill(this, maxRows);
			m_SQL = sqlCommand;
		}


		/// <summary>
		/// Requested names that exist in the table schema are delimited and recorded upper-cased
		/// and trimmed. Other names go in as written, so expressions can be selected. Asking for
		/// the same column twice makes Hashtable.Add throw. Primary key columns that were not
		/// requested are appended so that ChangeRow and DeleteRow can find rows. Filter and order
		/// text are inserted as given. Example, with columns {"Name"}, key ID and delimiters [ ]:
		/// "SELECT [Name], [ID] FROM [T] WHERE x  ORDER BY y".
		/// </summary>
		private void PrepareCommands(string tableName, string[] columns, string tableFilter, string tableOrder, StDBParam[] pars)
		{
			StDBConnection connection = StDBConnectionManager.GetConnection(m_connectionID);
			StDBProvider provider = connection.Provider;
			StDBTable table = StDBTable.GetTableSchema(connection, tableName);

			Hashtable ht = new Hashtable();
			
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("SELECT ");
		
			if(columns == null || columns.Length == 0)
			{
				sb.Append("*");
			}
			else
			{
				bool first = true;
				for(int i=0; i<columns.Length; i++)
				{
					if(!first) sb.Append(", ");

					if(table.HasColumn(columns[i]))
					{
						sb.Append(provider.GetColumn(columns[i], m_delimitersDisabled));
						ht.Add( columns[i].ToUpper().Trim(), columns[i].ToUpper().Trim());
					}
					else
					{
						sb.Append(columns[i]);
					}
					first =false;
				}
			
				for(int i=0; i<table.ColumnCount; i++)
				{
					StDBColumn col = table.GetColumn(i);
					string colName = col.Name.ToUpper().Trim();
					if(col.IsPrimaryKey && !ht.ContainsKey( colName))
					{
						if(!first) sb.Append(", ");
						sb.Append(provider.GetColumn(col.Name, m_delimitersDisabled));
						first =false;
					}
				}
			}

			sb.Append(" FROM " + provider.GetTable(tableName, m_delimitersDisabled));
			if(tableFilter != null && tableFilter.Trim().Length > 0)
			{
				sb.Append(" WHERE ");
				sb.Append(tableFilter);
				sb.Append(" ");
			}
			if(tableOrder != null && tableOrder.Trim().Length > 0)
			{
				sb.Append(" ORDER BY ");
				sb.Append(tableOrder);
			}
			m_tableSelectCommand = sb.ToString();
		}

	} //class
} //namespace
