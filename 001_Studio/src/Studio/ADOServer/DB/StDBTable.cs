/*
 * Describes a database table as an ordered array of column descriptions and runs table-level SQL
 * for a connection. GetTableSchema reads a layout with a schema-only query, stores it in a static
 * cache keyed by connection string and table name, and always hands out clones. CreateTable,
 * DropTable and TableInsert build SQL text through the connection's provider, which supplies table
 * and column quoting and SQL type names, and run it as StDBCommand objects. CreateTable and
 * DropTable re-read the layout afterwards so the shared cache follows the change.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;

namespace Studio.ADOServer.DB
{
	/// <summary>
	/// Summary description for StDBTable.
	/// </summary>
	internal class StDBTable
	{
		/// <summary>
		/// Number of columns flagged as primary key when the layout was read; Clone carries it
		/// over.
		/// </summary>
		private int m_keyCount;
		private StDBColumn[] m_columns;

		public StDBTable()
		{
			this.m_columns = new StDBColumn[]{};
		}
		/// <summary>
		/// HasColumn
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool HasColumn(string name)
		{
			for(int i=0; i<m_columns.Length; i++)
			{
				// Case-insensitive and ignores surrounding spaces, so "id " matches "ID".
				if( m_columns[i].Name.ToUpper().Trim() == name.ToUpper().Trim() )
					return true;
			}
			return false;
		}
		/// <summary>
		/// GetColumn
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public StDBColumn GetColumn(int index)
		{
			// An out-of-range index yields null instead of throwing, so callers loop from 0 to
			// ColumnCount - 1.
			if( index > -1 && index < this.m_columns.Length )
				return this.m_columns[index];
			else
				return null;
		}
		/// <summary>
		/// Number of columns in table
		/// </summary>
		public int ColumnCount
		{
			get
			{
				return this.m_columns.Length;
			}
		}
		/// <summary>
		/// GetTableSchema: 
		/// Must be called in the connection required by string, not by connection
		/// state.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="tableName"></param>
		/// <returns></returns>
		static private Hashtable m_storedSchemas = new Hashtable();
		public static StDBTable GetTableSchema( StDBConnection connection, string tableName )
		{
			return StDBTable.GetTableSchema( connection, tableName, false );
		}
		public static StDBTable GetTableSchema( StDBConnection connection, string tableName, bool refresh )
		{
			// Keyed by connection string plus the provider-formatted table name, so the same table
			// reached through different connection settings is cached separately.
			string key = connection.Config.ConnectionString + "|" + connection.Provider.GetTable( tableName, connection.Config.DelimitersDisabled );

			if( m_storedSchemas.ContainsKey( key ) == false || refresh )
			{
				// The always-false condition returns no rows; only the column metadata is wanted.
				string sqlStatement = "select * from " 
					+ connection.Provider.GetTable(tableName, connection.Config.DelimitersDisabled) + " where 1=2";

				IDbConnection conn = connection.IDbConnection;
				using ( IDbCommand cmd = conn.CreateCommand() )
				{
					cmd.CommandType = System.Data.CommandType.Text;
					cmd.CommandText = sqlStatement;
										
					// Only a closed or broken connection is opened here, and the finally block
					// closes only that one, so a connection the caller already opened stays open.
					bool closeConnection = ( conn.State == ConnectionState.Closed || conn.State == ConnectionState.Broken );
						
					try
					{
						if( closeConnection )
						{
							try 
							{
								conn.Open(); // logging
								connection.LogConnectionString(Miscellaneous.LogType.trace, "Open Database Connection", "Success", conn.ConnectionString);
							}
							catch( Exception openEx )
							{
								connection.LogConnectionString(Miscellaneous.LogType.error, "Could not open connection.", openEx.ToString(), conn.ConnectionString);
								throw openEx;
							}
						}

						// SchemaOnly with KeyInfo returns column metadata, including the IsKey
						// flag, without reading data.
						using (IDataReader reader = cmd.ExecuteReader( CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo ))
						{
							DataTable schemaTable = reader.GetSchemaTable();

							DataView schemaView = new DataView(schemaTable);
							// Sorting by ordinal makes the column array follow the table's column
							// order.
							schemaView.Sort = "ColumnOrdinal";

							ArrayList list = new ArrayList();
							ArrayList columnOrdinals = new ArrayList();
							int keyColumns = 0;
							foreach ( DataRowView row in schemaView ) 
							{
								StDBColumn newColumn = new StDBColumn();

								newColumn.Name			= row["ColumnName"] as string;
								newColumn.Type			= connection.Provider.GetStType( row["DataType"] as Type );
								newColumn.MaxSize		= (int) row["ColumnSize"];
								newColumn.IsNullable	= ( row["AllowDBNull"] != DBNull.Value && (bool) row["AllowDBNull"] );
								// Key flags are dropped entirely when the configuration disables
								// primary keys, so m_keyCount is then 0.
								newColumn.IsPrimaryKey	= ( row["IsKey"] != DBNull.Value && (bool)row["IsKey"] && !connection.Config.PrimaryKeyDisabled );
								columnOrdinals.Add( (int)row["ColumnOrdinal"] );
								object value = row["ProviderType"];

								list.Add( newColumn );

								if( newColumn.IsPrimaryKey )
								{
									keyColumns++;
								}
							}
							reader.Close();

							// A table with no columns is neither cached nor returned.
							if( list.Count == 0 )
								return null;

							StDBTable table = new StDBTable();
							table.m_columns = (StDBColumn[])list.ToArray( typeof(StDBColumn) );
							table.m_keyCount = keyColumns;

							// Hashtable.Add throws on an existing key, which is present when
							// refresh is true, so the old entry is removed first.
							if( m_storedSchemas.ContainsKey( key ) ) 
							{
								m_storedSchemas.Remove( key );
							}

							m_storedSchemas.Add( key, table );
						
							// A clone is returned so callers get their own column array, not the
							// cached one.
							return (StDBTable) table.Clone();
						}
					}
					catch( Exception e )
					{
						// Any failure, including a missing table or a failed open, returns null and
						// drops the cached layout; CreateTable treats null as "table does not exist".
						m_storedSchemas.Remove( key );
						return null;
					}
					finally
					{
						try 
						{
							if( closeConnection )
								conn.Close();
						} 
						catch{ }
					}
				}
			}

			// Reached only when the key is cached and no refresh was asked for.
			StDBTable cachedTable = (StDBTable) m_storedSchemas[key];
			return (StDBTable)cachedTable.Clone();
		}		
		/// <summary>
		/// CreateTable
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="tableName"></param>
		/// <param name="columns"></param>
		/// <param name="nFlags"></param>
		/// <returns></returns>
		internal static bool CreateTable( StDBConnection connection, string tableName, 
			StDBColumn[] columns, int nFlags )
		{
			// don't need to worry about quotes, since GetColumn is used.
			// create new table if it doesn't already exists
			if( columns.Length == 0 )
			{
				throw new StDBException( connection.ID, "", StResourceMgr.GetString( "Cannot.Create.Table.Without.Columns" ) );
			}
			if( tableName.Trim().Length == 0 )
			{
				throw new StDBException( connection.ID, "", StResourceMgr.GetString( "Cannot.Create.Table.Without.Name" ) );
			}
						
			// Bit 1 asks for a primary key and bit 2 allows adding columns to an existing table;
			// for example nFlags = 3 enables both, and bit 1 has no effect when keys are disabled
			// in the configuration.
			bool flagForPrimary = ((nFlags & (int)CreateTableOption.CreatePK) > 0) 
				&& !connection.Config.PrimaryKeyDisabled;
			bool alterTable = ((nFlags & (int)CreateTableOption.AddColumns) > 0);

			StDBTable fullTable = null;
			StDBProvider provider = connection.Provider;

			try
			{
				// A null layout sends control to the CREATE TABLE branch.
				fullTable = StDBTable.GetTableSchema( connection, tableName );
			}
			catch
			{
				fullTable = null;
			}

			bool disableDelimiters = connection.Config.DelimitersDisabled;

			if( fullTable == null )
			{
				int keyColumns = 0;

				StringBuilder query = new StringBuilder( "CREATE TABLE " + provider.GetTable( tableName, disableDelimiters ) + "( " );
				for( int i=0; i<columns.Length; i++ )
				{
					if( i > 0 )
						query.Append(", ");

					// No Quotes
					query.Append( provider.GetColumn( columns[i].Name, disableDelimiters ) + " " + 
						provider.GetSqlType( columns[i].Type ) );

					if( columns[i].IsPrimaryKey )
					{
						keyColumns++;
					}
				}
				
				if( flagForPrimary && keyColumns > 0 )
				{
					// keyColumns counts down so a comma goes only between keys; for key columns A
					// and C this appends ", PRIMARY KEY( A, C) ".
					query.Append(", PRIMARY KEY( ");
					for( int i=0; i<columns.Length; i++ )
					{								
						if( columns[i].IsPrimaryKey )
						{
							query.Append( provider.GetColumn( columns[i].Name, disableDelimiters ) );
							keyColumns--;
							if( keyColumns > 0 )
							{
								query.Append(", ");
							}
						}
					}
					query.Append(") ");
				}

				query.Append(") ");

				StDBCommand create = new StDBCommand( connection, query.ToString(), null );
				
				create.Execute();

				return true;
			}
			else if( alterTable )
			{
				// if table exists, and if alter table is allowed, insert new columns
				// into table
				bool itWorked = false;
				// Each column whose name, compared case-insensitively, is absent from the existing
				// layout gets its own ALTER TABLE ADD statement.
				for( int i=0; i<columns.Length; i++ )
				{
					bool isInTable = false;
					for( int j=0; j<fullTable.ColumnCount; j++ )
					{
						if( fullTable.GetColumn(j).Name.ToLower() == 
							columns[i].Name.ToLower() )
						{
							isInTable = true;
							break;
						}
					}
					if( !isInTable )
					{
						StringBuilder alter = new StringBuilder( "ALTER TABLE " + provider.GetTable( tableName, connection.Config.DelimitersDisabled ) + " ADD " );
						// No Quotes
						alter = alter.Append( provider.GetColumn( columns[i].Name, disableDelimiters ) + " " + provider.GetSqlType( columns[i].Type ) );
						
						StDBCommand insert = new StDBCommand( 
							connection, alter.ToString(), null );
						// Execute throws when the statement fails; providers report -1 rows for DDL,
						// so itWorked becomes true once any single ADD statement has run.
						insert.Execute();
						itWorked = true;
					}						
				}

				try
				{
					// Refresh is forced so the cache and the key checks below see the added
					// columns.
					fullTable = StDBTable.GetTableSchema( connection, tableName, true );
				}
				catch
				{
					fullTable = null;
				}
				if( flagForPrimary && fullTable != null )
				{
					int keyColumns = 0;
					int newKeyColumns = 0;
					// a primary key exists already
					for( int i=0; i<fullTable.ColumnCount; i++ )
					{
						if( fullTable.GetColumn(i).IsPrimaryKey ) 
						{
							keyColumns++;
						}
					}
					for( int i=0; i<columns.Length; i++ )
					{
						if( columns[i].IsPrimaryKey ) 
						{
							newKeyColumns++;
						}
					}
					// Mismatched key counts on both sides are rejected; for example an existing
					// one-column key and two requested key columns throw, while zero on either
					// side passes.
					if(  keyColumns > 0 && newKeyColumns > 0 
                        && keyColumns != newKeyColumns )
					{
						throw new StDBException( connection.ID, "", StResourceMgr.GetString( "Primary.Key.Already.Exists" ) + " " + tableName );
					}

					// The loop stops after the first existing key column, checking only that it
					// appears among the requested columns.
					for( int i=0; i<fullTable.ColumnCount; i++ )
					{
						if( fullTable.GetColumn(i).IsPrimaryKey ) 
						{
							bool aKey = false;
							for( int j=0; j<columns.Length; j++ )
							{
								if( columns[j].Name.ToLower() == 
									fullTable.GetColumn(i).Name.ToLower() )
								{
									aKey = true;
									break;
								}
							}
							if( !aKey )
							{
								throw new StDBException( connection.ID, "", StResourceMgr.GetString( "Primary.Key.Already.Exists" ) + " " + tableName );
							}
							break;
						}
					}

					// A key is added only when the table has none and at least one requested
					// column is flagged.
					if( keyColumns == 0 && newKeyColumns > 0 )
					{
						StringBuilder primaryAlter = new StringBuilder( "ALTER TABLE " + provider.GetTable(tableName, disableDelimiters) + " ADD PRIMARY KEY(" );
										
						int newKeys = 0;
						for( int i=0; i<columns.Length; i++ )
						{							
							if( columns[i].IsPrimaryKey )
							{
								if( newKeys > 0 )
								{
									primaryAlter.Append( ", " );
								}
								// No Quotes
								primaryAlter.Append( provider.GetColumn( columns[i].Name, disableDelimiters ) );
								newKeys++;
							}
						}
						primaryAlter.Append(") ");

						StDBCommand primaryInsert = new StDBCommand( 
							connection, primaryAlter.ToString(), null );
						// The key statement throws when it fails, as the ADD statements do.
						primaryInsert.Execute();
						itWorked = true;
					}
				}
				return itWorked;
			}
			// Reached when the table exists and bit 2 is not set; nothing is changed.
			return false;
		}

		/// <summary>
		/// dropTable
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		internal static bool DropTable( StDBConnection connection, string tableName, int nFlags )
		{
			string dropTableSql = "DROP TABLE " + connection.Provider.GetTable( tableName, connection.Config.DelimitersDisabled );

			StDBCommand drop = new StDBCommand( connection, dropTableSql, null );

			int nResult = drop.Execute();
			StDBTable layout = null;

			try
			{
				// Re-reads the layout so the cache is refreshed after the drop.
				layout = StDBTable.GetTableSchema( connection, tableName, true );
			}
			catch
			{
			}

			// Providers report -1 rows for DDL; the table is dropped when its layout is gone.
			return (nResult > -1 || layout == null);
		}

		/// <summary>
		/// TableInsert
		/// </summary>
		/// <param name="conn"></param>
		/// <param name="tableName"></param>
		/// <param name="cols"></param>
		/// <param name="rows"></param>
		/// <param name="flags"></param>
		/// <returns></returns>
		internal static int TableInsert( StDBConnection conn, 
			string tableName, string[] cols, object[] rows, int flags )
		{
			// Bit 1 of flags makes failing rows be skipped instead of thrown.
			bool ignoreErrors = (flags & 1) > 0;

			if( conn == null || tableName == null 
				|| tableName.Length == 0 || cols == null || rows == null || cols.Length == 0 )
			{
				// Invalid arguments return -1, whereas a run in which no row is inserted returns
				// 0.
				return -1;
			}

			int nGood = 0;

			StDBProvider prov = conn.Provider;

			StringBuilder query = new StringBuilder( "insert into " );
			query.Append( prov.GetTable( tableName, conn.Config.DelimitersDisabled ) );
			query.Append( "(" );

			bool disableDelimiters = conn.Config.DelimitersDisabled;
			for( int i=0; i<cols.Length; i++ )
			{
				if( i > 0 )
					query.Append( "," );
				// No Quotes
				query.Append( prov.GetColumn( cols[i], disableDelimiters ) );
			}

			query.Append(") values(");
			for( int i=0; i<cols.Length; i++ )
			{
				if( i > 0 )
					query.Append( "," );
				// Placeholders are numbered by column position; for columns {"A","B"} the text
				// becomes "insert into T(A,B) values(@col0,@col1)".
				query.Append( "@col" + i );
			}
			query.Append(")");

			StDBParam[] parms = new StDBParam[cols.Length];

			for( int j=0; j<rows.Length; j++ )
			{
				// Each element of rows must itself be an object array holding one row's values in
				// column order.
				object[] rowOfData = (object[]) rows[j];

				int i;
				// Values beyond the column count are ignored, and each parameter type comes from
				// the runtime type of its value; a null value is typed as DBNull is.
				for( i=0; i<rowOfData.Length && i<cols.Length; i++ )
				{
					parms[i] = new StDBParam( "@col" + i, 
						prov.GetStType( rowOfData[i] == null ? typeof(DBNull) : rowOfData[i].GetType() ), rowOfData[i] );
				}
				try
				{
					// A row with fewer values than columns leaves i short of cols.Length and is
					// rejected here, inside the try so ignoreErrors applies.
					if( i<cols.Length )
					{
						throw new StDBException( conn.ID, query.ToString(), StResourceMgr.GetString( "Invalid.Number.Of.Columns" ) );
					}

					StDBCommand insert = new StDBCommand( conn, query.ToString(), parms );
					int answer = insert.Execute();

					// Only statements reporting at least one affected row are counted.
					if( answer > 0 )
					{
						nGood++;
					}
				}
				catch( Exception ex )
				{
					if( !ignoreErrors )
					{
						if( ex is StDBException )
						{
							throw ex;
						}
						else
						{
							// Other exceptions are wrapped so callers see the query text and
							// connection ID.
							throw new StDBException( conn.ID, query.ToString(), ex.Message, ex );
						}
					}					
				}				
			}

			return nGood;
		}

		#region ICloneable Members

		/// <summary>
		/// Builds a new array holding the same column entries, so resizing or reassigning elements
		/// of one table does not touch the other.
		/// </summary>
		public object Clone()
		{
			StDBTable newTable = new StDBTable();
			newTable.m_keyCount = this.m_keyCount;
			newTable.m_columns = new StDBColumn[this.m_columns.Length];
			for( int i=0; i<this.m_columns.Length; i++ )
			{
				newTable.m_columns[i] = this.m_columns[i];
			}
			return newTable;
		}
		#endregion
	}
}
