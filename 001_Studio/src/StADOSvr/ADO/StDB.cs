/*
 * Reads database provider settings from an INI file, opens ADO.NET connections by reflection for
 * the provider matched from a connection string, creates or extends tables, and hands out integer
 * handles for per-table connection objects. Provider data is loaded lazily: GetProvider runs
 * ReadProviders whenever the shared provider list is empty, and that fills both the list and the
 * default provider. OpenConnection, EditTable and Test all pick a provider this way. The handle
 * methods look up an StDBConnection in a shared Hashtable and forward the call to it, returning a
 * failure value when the handle is unknown.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;

using StADOSvr.Miscellaneous;

namespace StADOSvr.ADO 
{
	/// <summary>
	/// Summary description for StDB.
	/// </summary>
	public class StDB 
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="StDB"/> class.
		/// </summary>
		protected StDB()
		{
			
		}

		/// <summary>
		/// Resets the providers.
		/// </summary>
		public static void ResetProviders() 
		{
			// Emptying the list makes the next GetProvider call read the INI file again, because
			// it reloads whenever the list is empty.
			providers.Clear();
		}

		/// <summary>
		/// Sets the trace.
		/// </summary>
		/// <param name="tr">The tr.</param>
		public static void SetTracer(Tracer tr) 
		{
			// Replaces the sink used by Trace; if this is never called, Trace creates its own on
			// first use.
			tracer = tr;
		}
		
		/// <summary>
		/// Adds the provider.
		/// </summary>
		/// <param name="provider">The provider.</param>
		public static void AddProvider(StDBProvider provider) 
		{
			providers.Add(provider);
		}

		/// <summary>
		/// Sets the default provider.
		/// </summary>
		/// <param name="provider">The provider.</param>
		public static void SetDefaultProvider(StDBProvider provider) 
		{
			defaultProvider = provider;
		}

		private static string GetString(string entry) 
		{
			return GetString(entry, "");
		}

		/// <summary>
		/// A null default is turned into an empty string first, so the default passed to IniFile is
		/// never null. Values come from the Providers section of the INI path that ReadProviders
		/// sets.
		/// </summary>
		private static string GetString(string entry, string defaultValue) 
		{
			string d = (defaultValue != null ? defaultValue : "");
			return IniFile.GetINIValue(ST_ADO_SETTINGS_INI_FILE, ST_ADO_PROVIDERS_SECTION, entry, d);
		}

		private static int GetInt(string entry) 
		{
			return GetInt(entry, 0);
		}

		private static int GetInt(string entry, int defaultValue) 
		{
			return IniFile.GetINIInt(ST_ADO_SETTINGS_INI_FILE, ST_ADO_PROVIDERS_SECTION, entry, defaultValue);
		}

		private static void TraceErrorsCE(Exception e) 
		{
		}

		/// <summary>
		/// Builds the default provider from Default* keys, each falling back to a built-in OleDb
		/// value, then builds one provider per index 1..Count from keys that carry the index as a
		/// suffix and fall back to the default provider's values. Example: with Count=2 and an
		/// empty Provider2, only Provider1 is added, and a missing SaveMSec1 gives it the default's
		/// saveMSec (3 unless DefaultSaveMSec sets another value).
		/// </summary>
		private static void ReadProviders() 
		{
			// Everything up to and including the first ':\' is cut off the path built from
			// CodeBase; if that sequence is absent, IndexOf gives -1 and only the first character
			// is dropped.
			ST_ADO_SETTINGS_INI_FILE = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
			ST_ADO_SETTINGS_INI_FILE += "\\StADOSvr.ini";
			int pos = ST_ADO_SETTINGS_INI_FILE.IndexOf(":\\");
			ST_ADO_SETTINGS_INI_FILE = ST_ADO_SETTINGS_INI_FILE.Substring(pos + 2);

			// Clearing first keeps a reread from adding the same providers to the list a second
			// time.
			ResetProviders();

			StDBProvider defaultProvider = new StDBProvider("Default");
			defaultProvider.saveMSec = GetInt("DefaultSaveMSec", 3);
			defaultProvider.assembly = GetString("DefaultAssembly", "System.Data");
			defaultProvider.connectionClass = GetString("DefaultConnectionClass", "System.Data.OleDb.OleDbConnection");
			defaultProvider.dataAdapterClass = GetString("DefaultDataAdapterClass", "System.Data.OleDb.OleDbDataAdapter");
			defaultProvider.commandBuilderClass = GetString("DefaultCommandBuilderClass", "System.Data.OleDb.OleDbCommandBuilder");
			defaultProvider.columnDelimiterPrefix = GetString("DefaultColumnDelimiterPrefix", "");
			defaultProvider.columnDelimiterSuffix = GetString("DefaultColumnDelimiterSuffix", "");
			defaultProvider.tableDelimiterPrefix = GetString("DefaultTableDelimiterPrefix", "");
			defaultProvider.tableDelimiterSuffix = GetString("DefaultTableDelimiterSuffix", "");
			defaultProvider.valueString = GetString("DefaultValueString", "@Value");
			defaultProvider.valueStringPrefix = GetString("DefaultValueStringPrefix", "");
			// Flags are stored as integers; only a value above zero means true, so 0 or a negative
			// number turns the flag off.
			defaultProvider.valueAddNumber = (GetInt("DefaultValueAddNumber", 1) > 0);
			defaultProvider.boolType = GetString("DefaultBoolType", "INTEGER");
			defaultProvider.integerType = GetString("DefaultIntegerType", "INTEGER");
			defaultProvider.realType = GetString("DefaultRealType", "REAL");
			defaultProvider.stringType = GetString("DefaultStringType", "VARCHAR(255)");
			defaultProvider.timeStampType = GetString("DefaultTimeStampType", "DATETIME");
			defaultProvider.enableTop = (GetInt("DefaultEnableTop", 1) > 0);
			defaultProvider.singleConnection = (GetInt("DefaultSingleConnection", 1) > 0);

			// The default has to be set before the loop, because every indexed key falls back to
			// its values.
			SetDefaultProvider(defaultProvider);

			int count = GetInt("Count", 0);
			for (int i = 0; i < count; i ++) 
			{
				string id = "Provider" + (i + 1).ToString();
				// The value stored under ProviderN becomes the name passed to the StDBProvider
				// constructor; GetProvider later compares provider names with the uppercased
				// Provider= value.
				id = GetString(id);
				// A missing or empty ProviderN entry skips only that index; higher indices are
				// still read.
				if (id.Length == 0) 
					continue;

				StDBProvider provider = new StDBProvider(id);

				id = "SaveMSec" + (i + 1).ToString();
				provider.saveMSec = GetInt(id, defaultProvider.saveMSec);
				
				id = "Assembly" + (i + 1).ToString();
				provider.assembly = GetString(id, defaultProvider.assembly);
				
				id = "ConnectionClass" + (i + 1).ToString();
				provider.connectionClass = GetString(id, defaultProvider.connectionClass);
				
				id = "DataAdapterClass" + (i + 1).ToString();
				provider.dataAdapterClass = GetString(id, defaultProvider.dataAdapterClass);
				
				id = "CommandBuilderClass" + (i + 1).ToString();;
				provider.commandBuilderClass = GetString(id, defaultProvider.commandBuilderClass);
				
				id = "ColumnDelimiterPrefix" + (i + 1).ToString();
				provider.columnDelimiterPrefix = GetString(id, defaultProvider.columnDelimiterPrefix);
				
				id = "ColumnDelimiterSuffix" + (i + 1).ToString();
				provider.columnDelimiterSuffix = GetString(id, defaultProvider.columnDelimiterSuffix);
				
				id = "TableDelimiterPrefix" + (i + 1).ToString();
				provider.tableDelimiterPrefix = GetString(id, defaultProvider.tableDelimiterPrefix);
				
				id = "TableDelimiterSuffix" + (i + 1).ToString();
				provider.tableDelimiterSuffix = GetString(id, defaultProvider.tableDelimiterSuffix);
				
				id = "ValueString" + (i + 1).ToString();
				provider.valueString = GetString(id, defaultProvider.valueString);
				
				id = "ValueStringPrefix" + (i + 1).ToString();
				provider.valueStringPrefix = GetString(id, defaultProvider.valueStringPrefix);
				
				id = "ValueAddNumber" + (i + 1).ToString();
				// The default's flag is turned back into 1 or 0 so that an absent key inherits it.
				provider.valueAddNumber = (GetInt(id, (defaultProvider.valueAddNumber ? 1 : 0)) > 0);
				
				id = "BoolType" + (i + 1).ToString();
				provider.boolType = GetString(id, defaultProvider.boolType);
				
				id = "IntegerType" + (i + 1).ToString();
				provider.integerType = GetString(id, defaultProvider.integerType);
				
				id = "RealType" + (i + 1).ToString();
				provider.realType = GetString(id, defaultProvider.realType);
				
				id = "StringType" + (i + 1).ToString();
				provider.stringType = GetString(id, defaultProvider.stringType);
				
				id = "TimeStampType" + (i + 1).ToString();
				provider.timeStampType = GetString(id, defaultProvider.timeStampType);
				
				id = "EnableTop" + (i + 1).ToString();
				provider.enableTop = (GetInt(id, (defaultProvider.enableTop ? 1 : 0)) > 0);
				
				id = "SingleConnection" + (i + 1).ToString();
				provider.singleConnection = (GetInt(id, (defaultProvider.singleConnection ? 1 : 0)) > 0);
				
				AddProvider(provider);
			}
		}

		/// <summary>
		/// Wraps a name in the provider's delimiters; for example prefix '[' and suffix ']' turn
		/// Name into [Name], and the empty defaults leave it unchanged.
		/// </summary>
		internal static string GetColumn(string name, StDBProvider provider) 
		{
			return (provider.columnDelimiterPrefix + name + provider.columnDelimiterSuffix);
		}

		internal static string GetTable(string name, StDBProvider provider) 
		{
			return (provider.tableDelimiterPrefix + name + provider.tableDelimiterSuffix); 
		}

		/// <summary>
		/// Traces the specified STR.
		/// </summary>
		/// <param name="str">The STR.</param>
		public static void Trace(string str) 
		{
			if (tracer == null) 
			{
				// Falls back to a new UN when SetTracer was never called; the instance is kept for
				// later calls.
				tracer = new UN();
			}
			
			
			DateTime now = DateTime.Now;
			// Timestamp parts are not zero-padded, and the milliseconds come from a second
			// DateTime.Now read, so they can belong to a slightly later moment than the other
			// parts.
			tracer.Trace(str + " [" + now.Year + "-" + now.Month + "-" + now.Day + " " + now.Hour + ":" + now.Minute + ":" + now.Second + "." + DateTime.Now.Millisecond + "]");
		}
		
		/// <summary>
		/// Gets the type of the SQL.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="provider">The provider.</param>
		/// <returns></returns>
		public static string GetSqlType(int type, StDBProvider provider) 
		{
			// Codes 0 to 3 and 5 map to the provider's configured type names; any other code, 4
			// included, gives null, which string concatenation in AddColumn and EditTable turns
			// into an empty type.
			switch (type) 
			{
				case 0: // logical indicator
					return provider.boolType;
				case 1: // number
					return provider.integerType;
				case 2: // real number
					return provider.realType;
				case 3: // string
					return provider.stringType;
				case 5: // time stamp
					return provider.timeStampType;
				default:
					return null;
			}
		}

		/// <summary>
		/// Tests the specified config.
		/// </summary>
		/// <param name="config">The config.</param>
		/// <returns></returns>
		public static bool Test(StDBConfig config) 
		{
			// Returns true only if a connection can be built and ends up open; an exception from
			// OpenConnection, a null connection or a closed one all give false, and an open test
			// connection is closed again.
			IDbConnection con;
			try 
			{
				con = OpenConnection(config);
			} 
			catch (Exception) 
			{
				return false;
			}
			if (con == null || con.State ==	ConnectionState.Closed) 
			{
				return false;
			}
			
			con.Close();
			return true;
		}
		
		/// <summary>
		/// Adds the column.
		/// </summary>
		/// <param name="con">The con.</param>
		/// <param name="table">The table.</param>
		/// <param name="column">The column.</param>
		/// <param name="type">The type.</param>
		/// <param name="provider">The provider.</param>
		/// <returns></returns>
		protected static bool AddColumn(IDbConnection con, string table, string column, int type, StDBProvider provider) 
		{
			string sql;
			IDbCommand cmd;
			try 
			{
				if (con == null) 
				{
					return false;
				}
				// Brackets around the table name are removed so that the provider's own table
				// delimiters are applied instead.
				table = table.Trim(new char[2]{'[', ']'});
				sql = "ALTER TABLE " + GetTable(table, provider) + " ADD ";
				sql += GetColumn(column, provider) + " " + StDB.GetSqlType(type, provider);
				cmd = con.CreateCommand();
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
				return true;
			} 
			catch (Exception e) 
			{
				// TraceErrorsCE has an empty body, so a failed ALTER TABLE shows up only as the
				// false result.
				TraceErrorsCE(e);
				return false;
			}

		}
		
		/// <summary>
		/// Gets the table fields.
		/// </summary>
		/// <param name="con">The con.</param>
		/// <param name="config">The config.</param>
		/// <param name="cols">The cols.</param>
		/// <returns></returns>
		public static bool GetTableFields(IDbConnection con, StDBConfig config, ArrayList cols) 
		{
			// Set only after this method opens its own connection, so finally closes that
			// connection and never one passed in by the caller.
			bool needClose = false;
			try 
			{
				// Reading the schema needs OleDb: an ODBC connection gives false at once, and a
				// null or other connection is replaced by a new OleDb connection built from
				// config.connection plus escaped user and password parts.
				if (con == null || !(con is System.Data.OleDb.OleDbConnection))
				{
					if (con is System.Data.Odbc.OdbcConnection) return false;
					
					con = new System.Data.OleDb.OleDbConnection();
					con.ConnectionString = config.connection;
					if (config.user != null && config.user.Length > 0) 
					{
						System.Text.StringBuilder userPart = new System.Text.StringBuilder();
						System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(userPart, "User ID", config.user, false);
						con.ConnectionString += "; " + userPart;
					}
					if (config.pass != null && config.pass.Length >0) 
					{
						System.Text.StringBuilder passwordPart = new System.Text.StringBuilder();
						System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(passwordPart, "Password", config.pass, false);
						con.ConnectionString += "; " + passwordPart;
					}
					con.Open();
					needClose = true;
				}

				// Restrictions follow the OleDb Columns order catalog, schema, table, column, so
				// only the table name filters the rows; item 3 of each row is COLUMN_NAME.
				DataTable schema = ((System.Data.OleDb.OleDbConnection)con).GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Columns, new object[4]
					{
						null,
						null,
						config.table,
						null
					});
				if (schema == null) 
					return false;

				// An empty result counts as a missing table; cols is left as it was, because Clear
				// runs only after this check.
				if (schema.Rows.Count == 0) 
					return false;
				cols.Clear();
				for (int i = 0; i < schema.Rows.Count; i ++) 
				{
					// Names are uppercased so that EditTable can match them against its own
					// uppercased column names.
					cols.Add(schema.Rows[i].ItemArray[3].ToString().ToUpper());
				}
				return true;
			} 
			catch (Exception e) 
			{
				Trace(e.Message);
				return false;
			}
			finally 
			{
				if (needClose) 
					con.Close();
			}
		}
		
		/// <summary>
		/// Edits the table.
		/// </summary>
		/// <param name="con">The con.</param>
		/// <param name="config">The config.</param>
		/// <param name="columns">The columns.</param>
		/// <param name="types">The types.</param>
		/// <param name="keys">The keys.</param>
		/// <returns></returns>
		public static bool EditTable(IDbConnection con, StDBConfig config, string[] columns, int[] types, int[] keys) 
		{
			// Nothing is created or altered unless the config allows auto-creation.
			if (!config.autoCreate)
			{
				return false;
			}

			Trace("Editing Table " + config.ToString());
			bool needClose = false;
			// A connection opened here is closed in finally; a connection passed in by the caller
			// stays open.
			if (con == null) 
			{
				con = StDB.OpenConnection(config);
				needClose = true;
			}
			string table = config.table;

			ArrayList temp = new ArrayList();

			// On success the table is marked as existing and colsExist[i] is set for each
			// requested column that was found, matching by uppercased name; colsExist is indexed
			// in parallel with columns, and flags that are already true are not reset.
			if (GetTableFields(con, config, temp)) 
			{
				config.tableExist = true;
				for (int i = 0; i < columns.Length; i ++) 
				{
					string col = columns[i].ToUpper();
					if (temp.Contains(col)) 
					{
						config.colsExist[i] = true;
					}
				}
			}
			
			try 
			{
				StDBProvider provider = StDB.GetProvider(config.connection);
				if (con == null) 
				{
					Trace("Invalid Provider " + config.ToString());
					return false;
				}
				
				// By operator precedence this reads (!tableExist && autoCreate) || bracketed name;
				// autoCreate is already true here, so either a missing table or a name written as
				// [Name] leads to CREATE TABLE, the latter even when the table exists.
				if (!config.tableExist && config.autoCreate || (table[0] == '[' && table.EndsWith("]")) ) 
				{
					table = table.Trim(new char[2]{'[', ']'});
					// Example: columns {A, B}, types {1, 3}, keys {0}, empty delimiters and
					// default types give CREATE TABLE T( A INTEGER, B VARCHAR(255), PRIMARY KEY( A
					// ) ); TrimEnd removes the trailing ', ' after each list.
					String sql = "CREATE TABLE " + GetTable(table, provider) + "( ";
					for (int i = 0; i < columns.Length; i++) 
					{
						sql += GetColumn(columns[i], provider) + " " + GetSqlType(types[i], provider) + ", ";
					}
					sql = sql.TrimEnd(new char[]{',', ' '}) ;
				
					// keys holds indexes into columns; the primary key clause is left out when
					// keys is null or empty or when disablePK is set.
					if (keys != null && keys.Length > 0 && !config.disablePK) 
					{
						sql += ", PRIMARY KEY( ";
						for (int i = 0; i < keys.Length; i++) 
						{
							sql += GetColumn(columns[keys[i]], provider) + ", ";
						}
						sql = sql.TrimEnd(new char[]{',', ' '});
						sql += " )";
					}

					sql += " )";

					config.tableExist = ExecuteCommand(con, sql);
					// A successful CREATE returns at once; a failed one falls through to adding
					// columns to the existing table.
					if (config.tableExist) 
					{
						Trace("Table has been created " + config.ToString());
						return true;
					}

					Trace("Fail to create table " + config.ToString());

				}
				
				// Only columns that GetTableFields did not find are added; one failed ALTER makes
				// the result false, but the remaining columns are still tried.
				bool retw = true;
				Trace("Adding Columns " + config.ToString());
				for (int i = 0; i < columns.Length; i++) 
				{
					if (!config.colsExist[i]) 
					{
						if (!StDB.AddColumn(con, table, columns[i], types[i], provider)) 
						{
							retw = false;
						}
					}
				}
				Trace("End Adding" + config.ToString());
				return retw;
			} 
			catch (Exception e) 
			{
				TraceErrorsCE(e);
				Trace(e.Message);
				return false;
			}
			finally 
			{
				if (needClose && con != null && con.State != ConnectionState.Closed) 
					con.Close();
			}
			
		}

		/// <summary>
		/// Executes the command.
		/// </summary>
		/// <param name="con">The con.</param>
		/// <param name="sqlcmd">The sqlcommand.</param>
		/// <returns></returns>
		internal static bool ExecuteCommand(IDbConnection con, string sqlcmd) 
		{
			try 
			{
				// Locks on the connection object, so commands on the same connection run one at a
				// time alongside any other code that locks that object.
				System.Threading.Monitor.Enter(con);
				IDbCommand cmd = con.CreateCommand();
				cmd.CommandText = sqlcmd;
				cmd.ExecuteNonQuery();
				return true;
			}
			catch (Exception e) 
			{
				Trace(e.Message + "[" + sqlcmd + "]");
				TraceErrorsCE(e);
				return false;
			}
			finally 
			{
				System.Threading.Monitor.Exit(con);
			}
		}

		/// <summary>
		/// Opens the connection.
		/// </summary>
		/// <param name="config">The config.</param>
		/// <returns></returns>
		internal static IDbConnection OpenConnection(StDBConfig config) 
		{
			return OpenConnection(config, null);
		}

		/// <summary>
		/// Opens the connection.
		/// </summary>
		/// <param name="config">The config.</param>
		/// <param name="provider">The provider.</param>
		/// <returns></returns>
		internal static IDbConnection OpenConnection(StDBConfig config, StDBProvider provider) 
		{
			// With no provider given, it is found from the Provider= part of the connection
			// string.
			if (provider == null) 
			{
				provider = StDB.GetProvider(config.connection);
			}
			
			IDbConnection con = GetConnectionClass(provider);
			// A connection class that cannot be loaded or created gives null here rather than an
			// exception.
			if (con == null) 
			{
				Trace("Error to create connection class [" + provider.connectionClass + "] " + config.ToString());
				return null;
			}
			
			string connection;
			try 
			{
				connection = "";

				// OleDb takes the string unchanged; other providers get it without any Provider=
				// part, and MYSQLPROV also without Extended Properties and Integrated Security
				// parts, with the remaining parts joined again with ';'.
				if (con is System.Data.OleDb.OleDbConnection) 
				{
					connection = config.connection;
				} 
				else 
				{
					string[] parts = config.connection.Split(';');
					for (int i = 0; i < parts.Length; i++) 
					{
						if (parts[i].ToUpper().IndexOf("PROVIDER=") >= 0)
                            continue;
						
						if (provider.name.CompareTo("MYSQLPROV") == 0) 
						{
							string part = parts[i].ToUpper();
							if (part.IndexOf("EXTENDED PROPERTIES=") >= 0 || part.IndexOf("INTEGRATED SECURITY=") >= 0)
								continue;
						}
						
						if (connection.Length > 0)
							connection += ";";
						connection += parts[i];
					}
				}

				if (con is System.Data.Odbc.OdbcConnection)
				{
					// For ODBC the data source is passed under the DSN key.
					connection = connection.Replace("Data Source", "DSN").Trim(new char[]{' '});
				}
				else if (provider.name.CompareTo("MYSQLPROV") == 0) 
				{
					// Example: Provider=MySQLProv.1;Data Source=db;Location=host becomes
					// Database=db;Data Source=host. The Data Source rename has to run first, or
					// the renamed Location would then be turned into Database as well.
					connection = connection.Replace("Data Source", "Database").Trim(new char[]{' '});
					connection = connection.Replace("Location", "Data Source").Trim(new char[]{' '});
				} 
					
				con.ConnectionString = connection;
			} 
			catch (Exception e) 
			{
				// Errors while building the string are wrapped with the config but without SQL
				// text.
				throw new StADOException(config, null, e);
			}

			// quoted by the provider's connection string rules where needed
			if (config.user.Length > 0) 
			{
				// config.user and config.pass are read here without a null check, so both must be
				// non-null; ODBC connections get ODBC quoting rules for the values.
				System.Text.StringBuilder userPart = new System.Text.StringBuilder();
				System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(userPart, "User ID", config.user, con is System.Data.Odbc.OdbcConnection);
				con.ConnectionString += "; " + userPart;
			}
			if (config.pass.Length > 0) 
			{
				System.Text.StringBuilder passwordPart = new System.Text.StringBuilder();
				System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(passwordPart, "Password", config.pass, con is System.Data.Odbc.OdbcConnection);
				con.ConnectionString += "; " + passwordPart;
			}

			try 
			{
				// Open failures are traced and rethrown as StADOException; Test catches them and
				// returns false.
				con.Open();
				return con;
				
			} 
			catch (Exception e) 
			{
				Trace(e.Message + " " + config.ToString());
				throw new StADOException(config, null, e);
			}
		}

		/// <summary>
		/// Loads the assembly.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		/// <returns></returns>
		private static Assembly LoadAssembly(string assembly) 
		{
			// Resolves the assembly by a simple or partial name, so the INI can give only
			// System.Data; null means it was not found.
			return Assembly.LoadWithPartialName(assembly);
		}

		/// <summary>
		/// Gets the connection class.
		/// </summary>
		/// <param name="provider">The provider.</param>
		/// <returns></returns>
		internal static IDbConnection GetConnectionClass(StDBProvider provider) 
		{
			try 
			{
				Assembly file = LoadAssembly(provider.assembly);
				if (file == null) 
					return null;
				// CreateInstance returns null for an unknown class name; a class that is not an
				// IDbConnection throws on the cast, and the catch turns that into null.
				return (IDbConnection) file.CreateInstance(provider.connectionClass);
			}
			catch (Exception e) 
			{
				Trace(e.Message + "[" + provider.assembly +"]");
				return null;
			}
		}

		/// <summary>
		/// Gets the data adapter class.
		/// </summary>
		/// <param name="provider">The provider.</param>
		/// <returns></returns>
		internal static IDbDataAdapter GetDataAdapterClass(StDBProvider provider) 
		{
			try 
			{
				Assembly file = LoadAssembly(provider.assembly);
				if (file == null) 
					return null;
				return (IDbDataAdapter) file.CreateInstance(provider.dataAdapterClass);
			} 
			catch (Exception e) 
			{
				Trace(e.Message);
				return null;
			}

		}

		/// <summary>
		/// Gets the command builder.
		/// </summary>
		/// <param name="provider">The provider.</param>
		/// <param name="adapter">The adapter.</param>
		/// <returns></returns>
		internal static object GetCommandBuilder(StDBProvider provider, IDbDataAdapter adapter) 
		{
			try 
			{
				Assembly file = LoadAssembly(provider.assembly);
				object[] args = new object[1]{adapter};
				if (file == null) 				
					return null;
				// The builder is created through a constructor whose parameter type is exactly the
				// adapter's runtime type; a null adapter, an unknown class or a missing
				// constructor throws inside the try and yields null.
				Type type = file.GetType(provider.commandBuilderClass);
				ConstructorInfo cons = type.GetConstructor(new Type[1]{args[0].GetType()});
				return cons.Invoke(args);
			} 
			catch (Exception e) 
			{
				Trace(e.Message);
				return null;
			}
		}
		
		/// <summary>
		/// Gets the provider.
		/// </summary>
		/// <param name="connectionString">The connection string.</param>
		/// <returns></returns>
		public static StDBProvider GetProvider(string connectionString) 
		{
			// Providers load on first use; if the INI defines none, the list stays empty and every
			// call reads the file again.
			if (providers.Count == 0) 
			{
				ReadProviders();
			}
			string [] connectionParts= connectionString.Split(';');
			string providerString = null;
			for (int i = 0; i < connectionParts.Length; i++) 
			{
				// Only parts starting with 'Provider=' or ' Provider=' in exactly that case count;
				// if several match, the last one wins because the loop does not stop early.
				if (connectionParts[i].StartsWith("Provider=") || connectionParts[i].StartsWith(" Provider=")) 
				{
					providerString = connectionParts[i].Substring(connectionParts[i].IndexOf("=") + 1);
				}
			}
			if (providerString == null) 
			{
				return defaultProvider;
			}
			// Example: Provider=MySQLProv.1 becomes MYSQLPROV.1 and selects the first provider, in
			// INI order, whose name it starts with; if none matches, the default provider is
			// returned.
			providerString = providerString.ToUpper().Trim();
			for (int i = 0; i < providers.Count; i++) 
			{
				if (providerString.StartsWith(((StDBProvider) providers[i]).name)) 
				{
					return (StDBProvider) providers[i];
				}
			}
			
			return defaultProvider;
		}

		/// <summary>
		/// Opens the specified config.
		/// </summary>
		/// <param name="config">The config.</param>
		/// <param name="columns">The columns.</param>
		/// <param name="types">The types.</param>
		/// <param name="keys">The keys.</param>
		/// <returns></returns>
		public static int Open(StDBConfig config, string[] columns, int[] types, int[] keys) 
		{
			// Records whether the lock was actually taken, so finally releases it only in that
			// case.
			bool locked = false;
			try 
			{
				// The connection object is built before the lock, so a failing constructor returns
				// -1 without touching the table.
				StDBConnection con = new StDBConnection(config, columns, types, keys);
				System.Threading.Monitor.Enter(connections, ref locked);
				int i = 0;
				// Picks the lowest free handle from 0 to 1022; when all of those are used, the
				// loop ends at 1023, and if that is taken too, Add throws, so at most 1024 handles
				// exist and further calls return -1. Handles freed by Close are reused.
				for (; i < 1023; i ++) 
				{
					if (!connections.ContainsKey(i)) 
					{
						break;
					}
				}
				connections.Add(i, con);
				return i;
			} 
			catch (Exception e) 
			{
				TraceErrorsCE(e); 
				Trace(e.Message);
				return -1;
			}			
			finally 
			{
				if (locked) 
				{
					System.Threading.Monitor.Exit(connections);
				}
			}
		}

		/// <summary>
		/// Determines whether the specified handle is connected.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <returns></returns>
		public static bool IsConnected(int handle) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return false;
			}
			return con.IsConnected();
		}
		/// <summary>
		/// Gets the connection.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns></returns>
		private static StDBConnection GetConnection(int key) 
		{
			try 
			{
				// The Hashtable indexer returns null for an unknown handle, so callers get null
				// and return their own failure value; the catch covers an entry that is not an
				// StDBConnection.
				return (StDBConnection) (connections[key]);
			} 
			catch (Exception e) 
			{
				Trace("Invalid connection handle (" + e.Message + ")");
				return null;
			}
		}

		/// <summary>
		/// Closes the specified handle.
		/// </summary>
		/// <param name="handle">The handle.</param>
		public static void Close(int handle) 
		{
			try 
			{
				// Lookup, Destroy and removal run under the table lock, so Open cannot hand out
				// this handle until it has been removed; if Destroy throws, the entry stays in the
				// table.
				System.Threading.Monitor.Enter(connections);
				StDBConnection con = GetConnection(handle);
				if (con == null) 
				{
					return;
				}
				con.Destroy();
				
				connections.Remove(handle);
			} 
			catch (Exception e) 
			{
				TraceErrorsCE(e);
				Trace(e.Message);
			}
			finally 
			{
				System.Threading.Monitor.Exit(connections);
			}
		}

		/// <summary>
		/// Adds the register.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <param name="values">The values.</param>
		/// <returns></returns>
		public static bool AddRegister(int handle, object[] values) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return false;
			}
			return con.AddRegister(values);
		}

		/// <summary>
		/// Secs the query.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <param name="values">The values.</param>
		public static void AddSecQueryRegister(int handle, object[] values) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return;
			}
			con.AddSecQueryRegister(values);
		}

		/// <summary>
		/// Updates the specified handle.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <param name="cols">The cols.</param>
		/// <param name="values">The values.</param>
		/// <param name="criterias">The criterias.</param>
		/// <param name="criteriaCols">The criteria cols.</param>
		/// <param name="criteriaValues">The criteria values.</param>
		/// <returns></returns>
		public static int Update(int handle, int[] cols, object[] values, int[] criterias, int[] criteriaCols, object[] criteriaValues) 
		{
			// An unknown handle makes Update and Query return 0 but Delete and GetCurrentPos
			// return -1, so each caller has to check the failure value of the method it uses.
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return 0;
			}
			
			return con.Update(cols, values, criterias, criteriaCols, criteriaValues);
		}

		/// <summary>
		/// Updates the current.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <param name="cols">The cols.</param>
		/// <param name="values">The values.</param>
		/// <returns></returns>
		public static bool UpdateCurrent(int handle, int[] cols, object[] values) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return false;
			}
			return con.UpdateCurrent(cols, values);
		}

		/// <summary>
		/// Deletes the specified handle.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <param name="criterias">The criterias.</param>
		/// <param name="criteriaCols">The criteria cols.</param>
		/// <param name="criteriaValues">The criteria values.</param>
		/// <returns></returns>
		public static int Delete(int handle, int[] criterias, int[] criteriaCols, object[] criteriaValues) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return -1;
			}
			return con.Delete(criterias, criteriaCols, criteriaValues);
		}

		/// <summary>
		/// Queries the specified handle.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <param name="cols">The cols.</param>
		/// <param name="criterias">The criterias.</param>
		/// <param name="criteriaCols">The criteria cols.</param>
		/// <param name="values">The values.</param>
		/// <param name="orderCols">The order cols.</param>
		/// <param name="ascOrder">The asc order.</param>
		/// <param name="top">The top.</param>
		/// <param name="flags">The flags.</param>
		/// <returns></returns>
		public static int Query(int handle, int[] cols, int[] criterias, int[] criteriaCols, object[] values, int[] orderCols, 
			bool[] ascOrder, int top, int flags) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return 0;
			}
			
			return con.Query(cols, criterias, criteriaCols, values, orderCols, ascOrder, top, flags, null);
		}

		/// <summary>
		/// Ends the query.
		/// </summary>
		/// <param name="handle">The handle.</param>
		public static void EndQuery(int handle) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return;
			}
			con.EndQuery();
		}

		/// <summary>
		/// Gets the next.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <returns></returns>
		public static object[] GetNext(int handle) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return null;
			}
			return con.GetNext();
		}

		/// <summary>
		/// Gets the previous.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <returns></returns>
		public static object[] GetPrevious(int handle) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return null;
			}
			return con.GetPrevious();
		}

		/// <summary>
		/// Gets at.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <param name="pos">The pos.</param>
		/// <returns></returns>
		public static object[] GetAt(int handle, int pos) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return null;
			}
			return con.GetAt(pos);
		}

		/// <summary>
		/// Moves to.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <param name="pos">The pos.</param>
		/// <returns></returns>
		public static bool MoveTo(int handle, int pos) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return false;
			}
			return con.MoveTo(pos);
		}
		
		/// <summary>
		/// Gets the current pos.
		/// </summary>
		/// <param name="handle">The handle.</param>
		/// <returns></returns>
		public static int GetCurrentPos(int handle) 
		{
			StDBConnection con = GetConnection(handle);
			if (con == null) 
			{
				return -1;
			}
			return con.GetCurrentPos();
		}

		/// <summary>
		/// Maps an int handle to its StDBConnection; this same readonly instance is the lock object
		/// used by Open and Close.
		/// </summary>
		private static readonly Hashtable connections = new Hashtable();
		/// <summary>
		/// Providers in INI order; GetProvider returns the first one whose name starts the
		/// connection's uppercased provider string.
		/// </summary>
		private static ArrayList providers = new ArrayList(10);
		/// <summary>
		/// Set by ReadProviders and returned when there is no Provider= part or no name matches.
		/// </summary>
		private static StDBProvider defaultProvider = null;

		/// <summary>
		/// Set on each ReadProviders call and null before the first one.
		/// </summary>
		private static string ST_ADO_SETTINGS_INI_FILE = null;
		private static Tracer tracer = null;

		private const string ST_ADO_PROVIDERS_SECTION = "Providers";

		// maximum number of returned rows
		public static  int ST_MAX_RET_ROWS = 16000;

		internal const string biasColumnName = "Bias";
		internal const string mSecSufix = "ms";

	}
}
