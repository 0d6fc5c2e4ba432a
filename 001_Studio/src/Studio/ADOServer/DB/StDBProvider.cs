/*
 * Reads database provider profiles from the Providers settings section and picks the one that
 * matches a connection string. Generated SQL then uses that engine's type names, identifier
 * delimiters and parameter markers. ReadProviders builds a default profile from Default* entries,
 * then one profile per numbered entry; each numbered profile falls back to the default for
 * anything not set. GetProvider loads the profiles on first use, reads the Provider= part of a
 * connection string, and returns the first profile whose name starts that value, or the default.
 * Instance methods turn StDBType values and names into provider-specific SQL text and ADO.NET
 * types.
 */
using System;
using System.Collections;
using System.Data;

using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
    /// <summary>
    /// Summary description for StDBProvider.
    /// </summary>
    internal class StDBProvider
    {
		/// <summary>
		/// Numbered profiles in configuration order. GetProvider returns the first match, so this
		/// order decides between overlapping names.
		/// </summary>
		static private ArrayList providers = new ArrayList(10);
		/// <summary>
		/// Used when a connection string has no Provider= part or when no profile matches it.
		/// </summary>
		static private StDBProvider defaultProvider = null;
		/// <summary>
		/// True both here and in the fallback ReadProviders uses when no DefaultSingleConnection
		/// entry exists.
		/// </summary>
		bool m_singleConnection = true; // true by default

		/// <summary>
		/// Names are upper-cased so matching in GetProvider, which also upper-cases the connection
		/// string value, ignores case. Millisecond precision starts at 1 until ReadProviders sets
		/// it.
		/// </summary>
		public StDBProvider( string name )
		{
			this.m_name = name.ToUpper();
			this.m_millisecondPrecision = 1;
		}

		internal string Name
		{
			get
			{
				return m_name;
			}
		}

		internal string ConnectionClass
		{
			get
			{
				return m_connectionClass;
			}
		}

		internal bool EnableTop
		{
			get
			{
				return m_enableTop;
			}
		}

		internal bool SingleConnection
		{
			get
			{
				return m_singleConnection;
			}
		}

		internal bool ValueAddNumber
		{
			get
			{
				return m_valueAddNumber;
			}
		}

		internal int SaveMSec
		{
			get
			{
				return m_saveMSec;
			}
		}

		internal string ValueString
		{
			get
			{
				return m_valueString;
			}
		}

		internal string ValueStringPrefix
		{
			get
			{
				return m_valueStringPrefix;
			}
		}

		internal string ColumnDelimiterPrefix
		{
			get
			{
				return m_columnDelimiterPrefix;
			}
		}

		internal string ColumnDelimiterSuffix
		{
			get
			{
				return m_columnDelimiterSuffix;
			}
		}

		internal string TableDelimiterPrefix
		{
			get
			{
				return m_tableDelimiterPrefix;
			}
		}

		internal string TableDelimiterSuffix
		{
			get
			{
				return m_tableDelimiterSuffix;
			}
		}

		internal double MillisecondPrecision
		{
			get
			{
				return m_millisecondPrecision;
			}
		}

		/// <summary>
		/// Returns the configured SQL type name used for column definitions, or null for UNKNOWN
		/// and any value not listed.
		/// </summary>
		internal string GetSqlType( StDBType type )
		{
			switch( type )
			{
				case StDBType.BOOLEAN:
					return m_boolType;
				case StDBType.INTEGER:
					return m_integerType;
				case StDBType.REAL:
					return m_realType;
				case StDBType.STRING:
					return m_stringType;
				case StDBType.DATETIME:
					return m_timeStampType;
				default:
					return null;
			}
		}

        /// <summary>
        /// Booleans are sent as Int32, which matches the default INTEGER column type for BOOLEAN.
        /// REAL maps to Decimal, and anything unlisted maps to Object.
        /// </summary>
        internal DbType GetDbType(StDBType type ) 
        {
		    switch( type )
		    {
				    case StDBType.BOOLEAN:
					    return System.Data.DbType.Int32;
				    case StDBType.INTEGER:
					    return System.Data.DbType.Int32;
				    case StDBType.REAL:
					    return System.Data.DbType.Decimal;
				    case StDBType.STRING:
					    return System.Data.DbType.String;
				    case StDBType.DATETIME:
					    return System.Data.DbType.DateTime;
				    default:
					    return System.Data.DbType.Object;
		    }
	    }
		/// <summary>
		/// Maps CLR types to StDBType by exact match. Any other type, such as short, Guid, byte[]
		/// or a nullable type, returns UNKNOWN.
		/// </summary>
		internal StDBType GetStType( Type type )
		{
			if( type == typeof(string) )
				return StDBType.STRING;
			else if( type == typeof(int) || type == typeof(byte) || type == typeof(long) )
				return StDBType.INTEGER;
			else if( type == typeof(Boolean) )
				return StDBType.BOOLEAN;
			else if( type == typeof(float)|| type == typeof(double) || type == typeof(Decimal) )
				return StDBType.REAL;
			else if( type == typeof(DateTime) )
				return StDBType.DATETIME;
			return StDBType.UNKNOWN;
		}

		/// <summary>
		/// Wraps the name in the table delimiters unless it already starts with the prefix or
		/// delimiters are disabled. For example, prefix [ and suffix ] turn Orders into [Orders]
		/// and leave [Orders] as it is. The non-short-circuit | always calls StartsWith, so a null
		/// name throws even when delimiters are disabled.
		/// </summary>
		internal string GetTable( string tableName, bool delimitersDisabled )
		{
			if( tableName.StartsWith(m_tableDelimiterPrefix) | delimitersDisabled )
			{
				return tableName;
			}

			return m_tableDelimiterPrefix + tableName + m_tableDelimiterSuffix;
		}

		/// <summary>
		/// Same rule as GetTable, but using the column delimiters.
		/// </summary>
		internal string GetColumn( string colName, bool delimitersDisabled )
		{
			if( colName.StartsWith(m_columnDelimiterPrefix) | delimitersDisabled )
			{
				return colName;
			}

			return m_columnDelimiterPrefix + colName + m_columnDelimiterSuffix;
		}

		internal string GetParam( int nParam, bool usePrefix )
		{
			string param = m_valueString;
			if( m_valueAddNumber )
			{
				param += nParam;
			}
			if( usePrefix )
			{
				return (m_valueStringPrefix + param);
			}
			return param;
		}

        internal string Assembly
		{
			get
			{
                return m_assembly;
			}
		}

        internal string AssemblyDir
        {
            get
            {
                return m_assemblyDir;
            }
        }

        /// <summary>
        /// Empties only the numbered list; ReadProviders then replaces defaultProvider separately.
        /// </summary>
        static private void ResetProviders()
		{
			providers.Clear();
		}

		// Configuration:
		private const string ST_ADO_PROVIDERS_SECTION = "Providers";

		private string m_name;
		private int m_saveMSec;
        private string m_assembly;    // i.e. "System.Data.OleDB" or "System.Data.Odbc" formerly "Microsoft.OLEDB.Client.Provider"
		private string m_assemblyDir;

        // codeDOM Specific
        private string m_connectionClass;
		private string m_dataAdapterClass;
		private string m_commandBuilderClass;

		// for SQL statements generation
		private string m_columnDelimiterPrefix;
		private string m_columnDelimiterSuffix;
		private string m_tableDelimiterPrefix;
		private string m_tableDelimiterSuffix;
		private string m_valueString;
		private string m_valueStringPrefix;
		private bool m_valueAddNumber;

		// SQL Data Types:
		private string m_boolType;
		private string m_integerType;
		private string m_realType;
		private string m_stringType;
		private string m_timeStampType;

		// other properties
		private bool m_enableTop; // select top emulation enabled
		/// <summary>
		/// Set from the MillisecondPrecision settings and only stored and exposed by this class.
		/// </summary>
		private double m_millisecondPrecision;


        // internal static methods follow

		internal static void ReadProviders()
		{
			// Clearing before reloading keeps repeated calls from duplicating profiles.
			ResetProviders();
			// The default profile's values come from Default* entries. When an setting is missing, a
			// built-in value is used, such as the OLE DB classes in System.Data and @Value
			// parameter markers.
			StDBProvider provDefault = new StDBProvider("Default");
			 
            // __Default
			provDefault.m_saveMSec = GetInt( "DefaultSaveMSec", 3 );
			provDefault.m_assembly = GetString( "DefaultAssembly", "System.Data" );
            provDefault.m_connectionClass = GetString("DefaultConnectionClass", "System.Data.OleDb.OleDbConnection");
            provDefault.m_dataAdapterClass = GetString( "DefaultDataAdapterClass", "System.Data.OleDb.OleDbDataAdapter" );
			provDefault.m_commandBuilderClass = GetString( "DefaultCommandBuilderClass", "System.Data.OleDb.OleDbCommandBuilder" );
			provDefault.m_columnDelimiterPrefix = GetString( "DefaultColumnDelimiterPrefix", "" );
			provDefault.m_columnDelimiterSuffix = GetString( "DefaultColumnDelimiterSuffix", "" );
			provDefault.m_tableDelimiterPrefix = GetString( "DefaultTableDelimiterPrefix", "" );
			provDefault.m_tableDelimiterSuffix = GetString( "DefaultTableDelimiterSuffix", "" );
			provDefault.m_valueString = GetString( "DefaultValueString", "@Value" );
			provDefault.m_valueStringPrefix = GetString( "DefaultValueStringPrefix", "" );
            // Integer flags count as true only when greater than zero, so 0 or a negative value
            // turns the feature off.
            provDefault.m_valueAddNumber = GetInt("DefaultValueAddNumber", 1) > 0;
            provDefault.m_boolType = GetString("DefaultBoolType", "INTEGER");
            provDefault.m_integerType = GetString("DefaultIntegerType", "INTEGER");
            provDefault.m_realType = GetString("DefaultRealType", "REAL");
			provDefault.m_stringType = GetString( "DefaultStringType", "VARCHAR(255)" );
			provDefault.m_timeStampType = GetString( "DefaultTimeStampType", "DATETIME" );
			provDefault.m_enableTop = GetInt( "DefaultEnableTop", 1 ) > 0;
			provDefault.m_singleConnection = GetInt( "DefaultSingleConnection", 1 ) > 0;
			provDefault.m_millisecondPrecision = GetDouble( "DefaultMillisecondPrecision", 1 );
			SetDefaultProvider(provDefault);

			// Numbered profiles use suffixes 1 to Count. A missing or empty ProviderN name skips
			// that index, but later indexes are still read.
			int nCount = GetInt( "Count", 0 );
			string setting;
			for( int i = 0; i < nCount; ++i )
			{
				// providerX
				setting = "Provider"+(i+1);
				setting = GetString( setting );
				if( setting.Length != 0 )
				{
					StDBProvider provider = new StDBProvider(setting);

					// SaveXX
					setting = "SaveMSec"+(i+1);
					provider.m_saveMSec = GetInt( setting, provDefault.m_saveMSec );

					// AssemblyXX
					setting = "Assembly"+(i+1);
					// Each numbered setting falls back to the default profile's value when it is
					// absent. AssemblyDirN, read next, is read without a fallback value.
					provider.m_assembly = GetString( setting, provDefault.m_assembly );

					// AssemblyDirXX
					provider.m_assemblyDir = GetString("AssemblyDir" + (i+1));
					
					// VersionXX
					setting = "Version"+(i+1);
					// VersionN and PublicKeyTokenN extend the assembly name into a display name.
					// For example, Assembly System.Data with both set becomes System.Data,
					// Version=<VersionN>, PublicKeyToken=<PublicKeyTokenN>.
					setting = GetString( setting, "" );
					if(setting.Length>0) {
                        provider.m_assembly = provider.m_assembly + ", Version=" + setting;
                    }

					// PublicKeyTokenXX
					setting = "PublicKeyToken"+(i+1);
					setting = GetString( setting, "" );
					if(setting.Length>0) {
                        provider.m_assembly = provider.m_assembly + ", PublicKeyToken=" + setting;
                    }

					// ConnectionClassXX
					setting = "ConnectionClass"+(i+1);
					provider.m_connectionClass = GetString( setting, provDefault.m_connectionClass);
					
					// DataAdapterClassXX
					setting = "DataAdapterClass"+(i+1);
					provider.m_dataAdapterClass = GetString( setting, provDefault.m_dataAdapterClass );

					// CommandBuilderClassNN
					setting = "CommandBuilderClass"+(i+1);
					provider.m_commandBuilderClass = GetString( setting, provDefault.m_commandBuilderClass );

					// ColumnDelimiterPrefixNN
					setting = "ColumnDelimiterPrefix"+(i+1);
					provider.m_columnDelimiterPrefix = GetString( setting, provDefault.m_columnDelimiterPrefix );
			
					// ColumnDelimiterSuffixNN
					setting = "ColumnDelimiterSuffix"+(i+1);
					provider.m_columnDelimiterSuffix = GetString( setting, provDefault.m_columnDelimiterSuffix );

					// TableDelimiterPrefixNN
					setting = "TableDelimiterPrefix"+(i+1);
					provider.m_tableDelimiterPrefix = GetString( setting, provDefault.m_tableDelimiterPrefix );
			
					// TableDelimiterSuffixNN
					setting = "TableDelimiterSuffix"+(i+1);
					provider.m_tableDelimiterSuffix = GetString( setting, provDefault.m_tableDelimiterSuffix );

					// ValueStringNN
					setting = "ValueString"+(i+1);
					provider.m_valueString = GetString( setting, provDefault.m_valueString );

					// ValueStringPrefixNN
					setting = "ValueStringPrefix"+(i+1);
					provider.m_valueStringPrefix = GetString( setting, provDefault.m_valueStringPrefix );

					// ValueAddNumberNN
					setting = "ValueAddNumber"+(i+1);
					provider.m_valueAddNumber = GetInt( setting, provDefault.m_valueAddNumber?1:0 ) > 0;
				
					// BoolTypeNN
					setting = "BoolType"+(i+1);
					provider.m_boolType = GetString( setting, provDefault.m_boolType );
			
					// IntegerTypeNN
					setting = "IntegerType"+(i+1);
					provider.m_integerType = GetString( setting, provDefault.m_integerType );
				
					// RealTypeNN
					setting = "RealType"+(i+1);
					provider.m_realType = GetString( setting, provDefault.m_realType );
				
					// StringTypeNN
					setting = "StringType"+(i+1);
					provider.m_stringType = GetString( setting, provDefault.m_stringType );
				
					// TimeStampTypeNN
					setting = "TimeStampType"+(i+1);
					provider.m_timeStampType = GetString( setting, provDefault.m_timeStampType );
				
					// EnableTopNN
					setting = "EnableTop"+(i+1);
					provider.m_enableTop = GetInt( setting, provDefault.m_enableTop?1:0 ) > 0;

					// SingleConnectionNN
					setting = "SingleConnection"+(i+1);
					provider.m_singleConnection = GetInt( setting, provDefault.m_singleConnection?1:0 ) > 0;
					
					// MillisecondPrecisionNN
					setting = "MillisecondPrecision"+(i+1);
					provider.m_millisecondPrecision = GetDouble( setting, provDefault.m_millisecondPrecision );

					AddProvider( provider );
				}
			}
		}

		/// <summary>
		/// Loads the profiles the first time it finds the list empty.
		/// </summary>
		public static StDBProvider GetProvider( string connectionString )
		{
            if( 0 == providers.Count )
				ReadProviders();

			// split the connectionString by ;
			char[] splitter = {';'};
			// Only parts that start exactly with Provider=, or with one leading space before it,
			// are recognised, and case matters. If several parts match, the last one wins: "Data
			// Source=x; Provider=SQLOLEDB.1" yields SQLOLEDB.1.
			string[] stringParts = connectionString.Split( splitter );
			string myProvider = null;
			for(int i=0; i<stringParts.Length; i++)
			{
				if( stringParts[i].StartsWith("Provider=") || stringParts[i].StartsWith(" Provider=" ) )
				{
					myProvider = stringParts[i].Substring( stringParts[i].IndexOf("=") +1);
				}
			}
			// find the default
			if(myProvider == null)
			{
				return defaultProvider;
			}
			// Upper-cased and trimmed before prefix matching, so a profile named sqloledb matches
			// SQLOLEDB.1.
			myProvider = myProvider.ToUpper().Trim();

			// see if this connectionString with Provider= matches a configured Provider in INI file
			for( int i = 0; i < providers.Count; ++i )
			{
				string name = ((StDBProvider)providers[i]).m_name;
				// Prefix match: a profile named SQLOLEDB matches SQLOLEDB.1, and an earlier
				// profile with a shorter matching name wins over a later, longer one.
				if( myProvider.StartsWith(name) )
				{
					return (StDBProvider)providers[i];
				}
			}
			// otherwise return the default
			return defaultProvider;
		}

		private static void AddProvider( StDBProvider provider )
		{
			providers.Add(provider);
		}

		private static void SetDefaultProvider( StDBProvider provider )
		{
			defaultProvider = provider;
		}

		/// <summary>
		/// These wrappers read entries from the Providers section. For the overloads without a
		/// default, StDBSettings decides what a missing entry returns.
		/// </summary>
		internal static string GetString( string entry )
		{
			return StDBSettings.GetString( ST_ADO_PROVIDERS_SECTION, entry );
		}
		
		internal static string GetString( string entry, string defaultValue )
		{
			return StDBSettings.GetString( ST_ADO_PROVIDERS_SECTION, entry, defaultValue );
		}
		
		internal static int GetInt( string entry )
		{
			return StDBSettings.GetInt( ST_ADO_PROVIDERS_SECTION, entry );
		}
		
		internal static int GetInt( string entry, int defaultValue )
		{
			return StDBSettings.GetInt( ST_ADO_PROVIDERS_SECTION, entry, defaultValue );
		}
		
		internal static double GetDouble( string entry )
		{
			return StDBSettings.GetDouble( ST_ADO_PROVIDERS_SECTION, entry );
		}
		
		internal static double GetDouble( string entry, double defaultValue )
		{
			return StDBSettings.GetDouble( ST_ADO_PROVIDERS_SECTION, entry, defaultValue );
		}
    }
}
