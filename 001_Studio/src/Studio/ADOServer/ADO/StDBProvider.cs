/*
 * Describes database providers, reads them from the Providers section of StADOSvr.ini next to the
 * running assembly, and builds ADO.NET objects for them. GetProvider fills the shared static
 * provider list on first use through ReadProviders. ReadProviders stores a Default provider, then
 * Count numbered providers whose missing entries inherit the default's values. The Provider= value
 * of a connection string selects the first listed provider whose name it starts with, or else the
 * default. The chosen instance loads its assembly by name to create the connection, data adapter
 * and command builder, and supplies delimiters, placeholder text and SQL type names for building
 * statements.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;
using Studio.ADOServer.Miscellaneous;


namespace Studio.ADOServer.ADO
{
	/// <summary>
	/// Defines information about a database provider and creates
	/// database objects for this provider.
	/// </summary>
	internal class StDBProvider
	{
		#region Members

		// Member variables

		private static ArrayList providers = new ArrayList();
		/// <summary>
		/// GetProvider returns this when the connection string has no Provider= part or no listed
		/// name matches. It is set only through SetDefaultProvider.
		/// </summary>
		private static StDBProvider defaultProvider = null;
		/// <summary>
		/// Stored upper-cased so that GetProvider's upper-cased prefix match ignores case.
		/// </summary>
		private string		name;
		private int			saveMSec;
		/// <summary>
		/// Assembly name handed to AssemblyLoader. For numbered providers it may carry appended
		/// Version and PublicKeyToken parts.
		/// </summary>
		private string		assembly;
		/// <summary>
		/// Only numbered providers read this. The default provider leaves it null, and an unset
		/// entry gives an empty string.
		/// </summary>
		private string		assemblyDir;
		private string		connectionClass;
		private string		dataAdapterClass;
		private string		commandBuilderClass;
		private string		columnDelimiterPrefix;
		private string		columnDelimiterSuffix;
		private string		tableDelimiterPrefix;
		private string		tableDelimiterSuffix;
		private string		valueString;
		private string		valueStringPrefix;
		private bool		valueAddNumber;
		private string		boolType;
		private string		integerType;
		private string		realType;
		private string		stringType;
		private string		timeStampType;
		private bool		enableTop;
		private bool		enableRowCount;
		private bool		enableLimit;
		/// <summary>
		/// Every provider built by ReadProviders overwrites this initializer with the INI value,
		/// which is on unless set to 0.
		/// </summary>
		private bool		singleConnection = true;
		/// <summary>
		/// Recomputed at the start of each ReadProviders call. Every GetString and GetInt read
		/// depends on it, so the path must be set before any entry is read.
		/// </summary>
		private static string ST_ADO_SETTINGS_INI_FILE = null;
		#endregion

		#region Protected Members / Methods

		const string ST_ADO_PROVIDERS_SECTION			= "Providers";

		#endregion
		#region Public Methods

		/// <summary>
		/// Constructor
		/// </summary>
		public StDBProvider(string name)
		{
			this.name = name.ToUpper();
		}

		// Properties

		public string Name
		{
			get { return name; }
		}
		/// <summary>
		/// Connection class used in OpenDBConnection.
		/// </summary>
		public string ConnectionClass
		{
			get { return connectionClass; }
		}
		/// <summary>
		/// Enable "TOP" statement in ODBC.
		/// </summary>
		public bool EnableTop
		{
			get { return enableTop; }
		}
		/// <summary>
		/// Enable "OPEN ROWCOUNT" statement in ODBC.
		/// </summary>
		public bool EnableRowCount
		{
			get { return enableRowCount; }
		}
		/// <summary>
		/// Enable "LIMIT rows,rowcount" statement in ODBC.
		/// Usefull in MySQL with SQL select statements.
		/// </summary>
		public bool EnableLimit
		{
			get { return enableLimit; }
		}
		/// <summary>
		/// Signal that the database server accepts single connection instead of multiple connection.
		/// </summary>
		public bool SingleConnection
		{
			get { return singleConnection; }
		}
		/// <summary>
		/// Use with ODBC to signal a string with field numbers, eg. @Value1, @Value2, etc.
		/// </summary>
		public bool ValueAddNumber
		{
			get { return valueAddNumber; }
		}
		/// <summary>
		/// Save interval in miliseconds.
		/// When a register is saved, and another register is saved with less than 'saveMSec' milliseconds time,
		/// some statements are ignored to speed up processing, and the database to reduce the disk usage.
		/// </summary>
		public int SaveMSec
		{
			get { return saveMSec; }
		}
		/// <summary>
		/// Format of the ADO positional placeholder
		/// C#
		///      SqlCommand cmd = new SqlCommand(
		///      "INSERT INTO ThisTable(Column1, Column2) " +
		///      "VALUES(ValueStringPrefixValue1, ValueStringPrefixValue2)", conn);
		/// VB
		/// Dim cmd As New SqlCommand( _
		///      "INSERT INTO ThisTable(Column1, Column2) " & _
		///      "VALUES(ValueStringPrefixValue1, ValueStringPrefixValue2)", conn)
		/// this value is the prefix of ValueString
		/// </summary>
		public string ValueString
		{
			get { return valueString; }
		}
		/// <summary>
		/// Format of the ADO positional placeholder prefix
		/// C#
		///      SqlCommand cmd = new SqlCommand( 
		///      "INSERT INTO ThisTable(Column1, Column2) " + 
		///      "VALUES(@Value1, @Value2)", conn); 
		/// VB
		/// Dim cmd As New SqlCommand( _
		///      "INSERT INTO ThisTable(Column1, Column2) " & _
		///      "VALUES(@Value1, @Value2)", conn)
		/// this value is the prefix of ValueString
		/// </summary>
		public string ValueStringPrefix
		{
			get { return valueStringPrefix; }
		}
		/// <summary>
		/// Assembly Directory.
		/// </summary>
		public string AssemblyDir
		{
			get { return assemblyDir; }
		}
		/// <summary>
		/// SQL Type string.
		/// </summary>
		/// <param name="type">
		/// Type to return the SQL type equivalent.
		/// </param>
		/// <returns>
		/// The SQL type equivalent
		/// </returns>
		public string GetSqlType(int type)
		{
			// Maps a StDataStorageType code to the SQL type name read from the INI. For example,
			// TReal gives REAL unless the INI overrides it. Any other code returns null.
			switch (type)
			{
				case (int)StDataStorageType.TBool:
					return boolType;
				case (int)StDataStorageType.TInteger:
					return integerType;
				case (int)StDataStorageType.TReal:
					return realType;
				case (int)StDataStorageType.TString:
					return stringType;
				case (int)StDataStorageType.TTimeStamp:
					return timeStampType;
			}
			return null;
		}
		internal string GetTable(string name)
		{
			// A name that is already wrapped is returned as is, so repeated calls do not double
			// the delimiters. For example, with [ and ], Tag becomes [Tag] and [Tag] stays [Tag].
			// The check only applies when both delimiters are non-empty; with empty delimiters the
			// name passes through unchanged.
			if (tableDelimiterPrefix.Length > 0 && tableDelimiterSuffix.Length > 0 &&
				name.StartsWith(tableDelimiterPrefix) && name.EndsWith(tableDelimiterSuffix))
				return name;
			return tableDelimiterPrefix + name + tableDelimiterSuffix;
		}
		internal string GetColumn(string name)
		{
			// Follows the same rule as GetTable, using the column delimiters.
			if (columnDelimiterPrefix.Length > 0 && columnDelimiterSuffix.Length > 0 &&
				name.StartsWith(columnDelimiterPrefix) && name.EndsWith(columnDelimiterSuffix))
				return name;
			return columnDelimiterPrefix + name + columnDelimiterSuffix;
		}
		internal IDbConnection GetConnectionClass()
		{
			try
			{
				//To be able to handle an absolute path
				//and to not rely on the application directory being in the "path" environment
				//variable, even though it should be.
				var asm = AssemblyLoader.LoadAssembly(assembly, assemblyDir,
				            (msg) =>
				            {
				                StDB.Log(LogType.error, msg);
				            });

				// Load failures are already reported through the callback above, so a null
				// assembly simply yields null.
				if(asm == null)
					return null;

				// Creates the type by its full name through its parameterless constructor.
				// Assembly.CreateInstance returns null when the name is not found, so the result
				// can be null.
				return (IDbConnection)asm.CreateInstance(connectionClass);
			}
			catch( Exception x )
			{
				// Any exception is logged together with the assembly name and the method returns
				// null, so callers must test the result.
				StDB.Log(LogType.error, x.Message + $"[{this.assembly}]" );
			}
			return null;
		}
		internal IDbDataAdapter GetDataAdapterClass()
		{
			// Uses the same load-and-create steps as GetConnectionClass, here for the data adapter
			// type. Failures are logged and give null.
			try
			{
				var asm = AssemblyLoader.LoadAssembly(assembly, assemblyDir,
							(msg) =>
							{
                                StDB.Log(LogType.error, msg);
							});

                if(asm == null)
					return null;

				return (IDbDataAdapter)asm.CreateInstance(dataAdapterClass);
			}
			catch( Exception x )
			{
				StDB.Log(LogType.error, x.Message);
			}
			return null;
		}
		internal object GetCommandBuilder(IDbDataAdapter adapter)
		{
		    try
			{
				var asm = AssemblyLoader.LoadAssembly(assembly, assemblyDir,
							(msg) =>
							{
							    StDB.Log(LogType.error, msg);
							});

				object[] args = new object[1];
				args[0] = adapter;
				if(asm == null)
					return null;

				// Command builders take their adapter in the constructor. The type is looked up by
				// name and the constructor for the adapter's runtime type is invoked. A missing
				// type or constructor throws, which is logged and gives null.
				Type type = asm.GetType(commandBuilderClass);
				ConstructorInfo constructor = type.GetConstructor(new Type[] { args[0].GetType() });
				return constructor.Invoke(args);
			}
			catch( Exception x )
			{
				StDB.Log(LogType.error, x.Message);
			}            
			return null;		
		}
		public static void ResetProviders()
		{
			// Only the numbered list is cleared and the default provider stays. Because the list
			// is then empty, the next GetProvider call reads the INI again.
			providers.Clear();
		}
		private static void ReadProviders()
		{
			string	setting;
			ST_ADO_SETTINGS_INI_FILE = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "StADOSvr.ini");

			// Clearing first keeps a reread from appending duplicates of providers left over from
			// an earlier read.
			ResetProviders();

			// This local shadows the static field. It becomes the default only through
			// SetDefaultProvider below, and its values also serve as fallbacks for every numbered
			// entry.
			StDBProvider defaultProvider = new StDBProvider("Default");
			// Entries prefixed with Default fill this provider. Their built-in fallbacks are the
			// OleDb classes in System.Data, @Value placeholders and generic SQL type names.
			defaultProvider.saveMSec = GetInt("DefaultSaveMSec", StDBConnection.MMS_SEPARATE);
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
			defaultProvider.valueAddNumber = GetInt("DefaultValueAddNumber", 1) > 0;
			defaultProvider.boolType = GetString("DefaultBoolType", "INTEGER");
			defaultProvider.integerType = GetString("DefaultIntegerType", "INTEGER");
			defaultProvider.realType = GetString("DefaultRealType", "REAL");
			defaultProvider.stringType = GetString("DefaultStringType", "VARCHAR(255)");
			defaultProvider.timeStampType = GetString("DefaultTimeStampType", "DATETIME");
			defaultProvider.enableTop = GetInt("DefaultEnableTop", 1) > 0;
			defaultProvider.enableRowCount = GetInt("DefaultEnableRowCount", 0) > 0;
			defaultProvider.enableLimit = GetInt("DefaultEnableLimit", 0) > 0;
            defaultProvider.singleConnection = GetInt("DefaultSingleConnection", 1) > 0;
            SetDefaultProvider(defaultProvider);

			// Entries are numbered from 1. With Count=2, the loop reads Provider1 and Provider2
			// along with SaveMSec1, Assembly1 and so on. A missing or empty ProviderN skips that
			// slot without shifting the others.
			int count = GetInt("Count", 0);
			for( int i = 0; i < count; i++ )
			{
				StDBProvider provider;

				setting = "Provider" + (i + 1).ToString();
				setting = GetString(setting);
				if( setting.Length == 0 )
					continue;
				provider = new StDBProvider(setting);

				setting = "SaveMSec" + (i + 1).ToString();
				provider.saveMSec = GetInt(setting, defaultProvider.saveMSec);
				setting = "Assembly" + (i + 1).ToString();
				provider.assembly = GetString(setting, defaultProvider.assembly);
                provider.assemblyDir = GetString("AssemblyDir" + (i + 1).ToString());

                setting = "Version" + (i + 1).ToString();
				// GetString turns the null default into an empty string, so testing Length here
				// needs no null check.
				setting = GetString(setting, null);
				// Each appended part extends the assembly display name, for example Name,
				// Version=v, PublicKeyToken=t. A part is added only when its entry is set.
				if (setting.Length > 0) //If Version is empty the default values will be used
					provider.assembly += ", Version=" + setting;
				setting = "PublicKeyToken" + (i + 1).ToString();
				setting = GetString(setting, null);
				if (setting.Length > 0) //If PublicKeyToken is empty the default values will be used
					provider.assembly += ", PublicKeyToken=" + setting;

				setting = "ConnectionClass" + (i + 1).ToString();
				provider.connectionClass = GetString(setting, defaultProvider.connectionClass);
				setting = "DataAdapterClass" + (i + 1).ToString();
				provider.dataAdapterClass = GetString(setting, defaultProvider.dataAdapterClass);
				setting = "CommandBuilderClass" + (i + 1).ToString();
				provider.commandBuilderClass = GetString(setting, defaultProvider.commandBuilderClass);
				setting = "ColumnDelimiterPrefix" + (i + 1).ToString();
				provider.columnDelimiterPrefix = GetString(setting, defaultProvider.columnDelimiterPrefix);
				setting = "ColumnDelimiterSuffix" + (i + 1).ToString();
				provider.columnDelimiterSuffix = GetString(setting, defaultProvider.columnDelimiterSuffix);
				setting = "TableDelimiterPrefix" + (i + 1).ToString();
				provider.tableDelimiterPrefix = GetString(setting, defaultProvider.tableDelimiterPrefix);
				setting = "TableDelimiterSuffix" + (i + 1).ToString();
				provider.tableDelimiterSuffix = GetString(setting, defaultProvider.tableDelimiterSuffix);
				setting = "ValueString" + (i + 1).ToString();
				provider.valueString = GetString(setting, defaultProvider.valueString);
				setting = "ValueStringPrefix" + (i + 1).ToString();
				provider.valueStringPrefix = GetString(setting, defaultProvider.valueStringPrefix);
				setting = "ValueAddNumber" + (i + 1).ToString();
				provider.valueAddNumber = GetInt(setting, defaultProvider.valueAddNumber ? 1 : 0) > 0;
				setting = "BoolType" + (i + 1).ToString();
				provider.boolType = GetString(setting, defaultProvider.boolType);
				setting = "IntegerType" + (i + 1).ToString();
				provider.integerType = GetString(setting, defaultProvider.integerType);
				setting = "RealType" + (i + 1).ToString();
				provider.realType = GetString(setting, defaultProvider.realType);
				setting = "StringType" + (i + 1).ToString();
				provider.stringType = GetString(setting, defaultProvider.stringType);
				setting = "TimeStampType" + (i + 1).ToString();
				provider.timeStampType = GetString(setting, defaultProvider.timeStampType);
				setting = "EnableTop" + (i + 1).ToString();
				provider.enableTop = GetInt(setting, defaultProvider.enableTop ? 1 : 0) > 0;
				setting = "EnableRowCount" + (i + 1).ToString();
				provider.enableRowCount = GetInt(setting, defaultProvider.enableRowCount ? 1 : 0) > 0;
				setting = "EnableLimit" + (i + 1).ToString();
				provider.enableLimit = GetInt(setting, defaultProvider.enableLimit ? 1 : 0) > 0;
				setting = "SingleConnection" + (i + 1).ToString();
				provider.singleConnection = GetInt(setting, defaultProvider.singleConnection ? 1 : 0) > 0;

				// The order in which providers are added is the order GetProvider tries their
				// names.
				AddProvider(provider);
			}
		}
		public static StDBProvider GetProvider(string connectionString)
		{
			// The first call, or the first call after ResetProviders, reads the INI. If the INI
			// yields no numbered providers, the list stays empty and every call reads it again.
			if (providers.Count == 0)
				ReadProviders();
			string[] arrConnectionString = connectionString.Split(new char[] { ';' });
			string providerString = null;

			for( int i = 0; i < arrConnectionString.Length; i++ )
			{
				// Only parts that begin with Provider=, or with one space before it, are
				// recognised, and the match is case-sensitive. If several such parts appear, the
				// last one wins, and its value is everything after its first '='.
				if (arrConnectionString[i].StartsWith("Provider=") ||
					arrConnectionString[i].StartsWith(" Provider="))
					providerString = arrConnectionString[i].Substring(arrConnectionString[i].IndexOf("=") + 1);
			}
			if( providerString == null )
				return defaultProvider;
			providerString = providerString.ToUpper().Trim();
			for( int i = 0; i < providers.Count; i++ )
			{
				// The first provider whose name is a prefix of the value wins. So ABC.1 selects a
				// provider named ABC, and an earlier shorter name shadows a later longer one.
				if( providerString.StartsWith(((StDBProvider)providers[i]).name) )
					return (StDBProvider)providers[i];
			}
			return defaultProvider;
		}
		public static void AddProvider(StDBProvider provider)
		{
			providers.Add(provider);
		}
		public static void SetDefaultProvider(StDBProvider provider)
		{
			defaultProvider = provider;
		}
		private static string GetString(string entry)
		{
			return GetString(entry, "");
		}
		private static string GetString(string entry, string defaultValue)
		{
			// A null default is turned into an empty string, so callers can test the result's
			// Length.
			string s = defaultValue != null ? defaultValue : "";

			return IniFile.GetINIValue(
				ST_ADO_SETTINGS_INI_FILE, 
				ST_ADO_PROVIDERS_SECTION,
				entry,
				s);
		}
		private static int GetInt(string entry)
		{
			return GetInt(entry, 0);
		}
		private static int GetInt(string entry, int defaultValue)
		{
			return IniFile.GetINIInt(
				ST_ADO_SETTINGS_INI_FILE, 
				ST_ADO_PROVIDERS_SECTION,
				entry,
				defaultValue);
		}
		#endregion
	}
}
