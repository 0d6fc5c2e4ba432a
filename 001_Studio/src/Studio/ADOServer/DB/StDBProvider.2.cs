/*
 * Describes how SQL is written for one kind of database provider: delimiters around table and
 * column names, parameter placeholder text, SQL type names for each StDBType, and the classes and
 * assembly used to connect. ReadProviders loads a default provider and a numbered list of
 * providers from the Providers section of the settings, and each numbered entry falls back to the
 * default's value when missing. GetProvider takes the Provider= part of a connection string and
 * returns the first listed provider whose name is a prefix of it, or the default when none
 * matches. The provider list and the default are static, shared by all callers, and loaded by the
 * first GetProvider call that finds the list empty.
 */
using System;
using System.Data;
using System.Collections;
using System.Reflection;

namespace Studio.ADOServer.DB
{
	internal class StDBProvider
	{
		private const string ST_ADO_PROVIDERS_SECTION = "Providers";

		/// <summary>
		/// The name is upper-cased here because GetProvider upper-cases the connection string's
		/// provider before the prefix match, which makes the match case-insensitive.
		/// </summary>
		public StDBProvider(string name)
		{
			this.m_name = name.ToUpper();
			// Placeholder until ReadProviders sets the configured value.
			m_millisecondPrecision = 1;
		}

		//**************************************** Public stuff

		internal string Name			{ get { return m_name; } }
		internal string ConnectionClass { get { return m_connectionClass; } }
		internal bool EnableTop		{ get { return m_enableTop; } }
		internal bool SingleConnection { get { return m_singleConnection; } }
		internal bool ValueAddNumber	{ get { return m_valueAddNumber; } }
		internal int SaveMSec			{ get { return m_saveMSec; } }
		internal string ValueString	{ get { return m_valueString; } }
		internal string ValueStringPrefix { get { return m_valueStringPrefix; } }
		internal string ColumnDelimiterPrefix { get { return m_columnDelimiterPrefix; } }
		internal string ColumnDelimiterSuffix { get { return m_columnDelimiterSuffix; } }
		internal string TableDelimiterPrefix { get { return m_tableDelimiterPrefix; } }
		internal string TableDelimiterSuffix { get { return m_tableDelimiterSuffix; } }
		internal double MillisecondPrecision { get { return m_millisecondPrecision; } }
		internal string Assembly		{ get { return m_assembly; } }

		/// <summary>
		/// Gives the configured SQL type text for a column of the given type; with default settings
		/// STRING gives "VARCHAR(255)" and BOOLEAN gives "INTEGER". UNKNOWN and any other value
		/// give null.
		/// </summary>
		internal string GetSqlType(StDBType type)
		{
			switch(type)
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
		/// BOOLEAN maps to Int32, matching the default SQL type INTEGER for booleans; types not
		/// listed map to Object.
		/// </summary>
		internal DbType GetDbType(StDBType type)
		{
			switch(type)
			{ 
				case StDBType.BOOLEAN:
					return DbType.Int32;
				case StDBType.INTEGER:
					return DbType.Int32;
				case StDBType.REAL:
					return DbType.Decimal;
				case StDBType.STRING:
					return DbType.String;
				case StDBType.DATETIME:
					return DbType.DateTime;
				default:
					return DbType.Object;
			}
		}

		/// <summary>
		/// Maps a .NET type to the matching StDBType. Only the listed types are mapped, so a short,
		/// a char or a Guid, for example, gives UNKNOWN.
		/// </summary>
		internal StDBType GetStType(Type type)
		{
			if(type == typeof(string)) 
			{
				return StDBType.STRING; 
			}
			if(type == typeof(Int32) || type == typeof(Byte) || type == typeof(Int64)) 
			{
				return StDBType.INTEGER; 
			}
			if(type == typeof(bool)) 
			{
				return StDBType.BOOLEAN; 
			}
			if(type == typeof(float) || type == typeof(double) || type == typeof(decimal)) 
			{
				return StDBType.REAL; 
			}
			if(type == typeof(System.DateTime)) 
			{
				return StDBType.DATETIME; 
			}
			return StDBType.UNKNOWN;
		}

		/// <summary>
		/// A name that already starts with the prefix is returned unchanged, so delimiters are
		/// never doubled. With prefix "[" and suffix "]", "Orders" becomes "[Orders]" and
		/// "[Orders]" stays as it is. With the default empty prefix StartsWith is always true, so
		/// names pass through untouched.
		/// </summary>
		internal string GetTable(string tableName, bool delimitersDisabled)
		{
			if(tableName.StartsWith(m_tableDelimiterPrefix) || delimitersDisabled)
			{
				return tableName;
			}
			else
			{
				return m_tableDelimiterPrefix + tableName + m_tableDelimiterSuffix;
			}
		}

		/// <summary>
		/// Same rule as GetTable, using the column delimiters.
		/// </summary>
		internal string GetColumn(string colName, bool delimitersDisabled)
		{
			if(colName.StartsWith(m_columnDelimiterPrefix) || delimitersDisabled)
			{
				return colName;
			}
			else
			{
				return m_columnDelimiterPrefix + colName + m_columnDelimiterSuffix;
			}
		}
		  
		internal string GetParam(int nParam, bool usePrefix)
		{
			string val = m_valueString;
			if(m_valueAddNumber)
			{
				val += nParam;
			}
			if(usePrefix)
			{
				return m_valueStringPrefix + val;
			}
			return val;
		}

		//*********************************************** Construction/destruction

		private static void ResetProviders()
		{
			providers.Clear();
		}

		/// <summary>
		/// Clears the list first, so calling this again replaces all providers instead of adding
		/// duplicates. The default provider is kept apart from the list and is never matched by
		/// name.
		/// </summary>
		internal static void ReadProviders()
		{
			ResetProviders();
			StDBProvider defProvider = new StDBProvider("Default");

			defProvider.m_saveMSec = GetInt("DefaultSaveMSec", 3);

			defProvider.m_assembly = GetString("DefaultAssembly", "System.Data");
			defProvider.m_connectionClass = GetString("DefaultConnectionClass", "System.Data.OleDb.OleDbConnection");
			defProvider.m_dataAdapterClass = GetString("DefaultDataAdapterClass", "System.Data.OleDb.OleDbDataAdapter");
			defProvider.m_commandBuilderClass = GetString("DefaultCommandBuilderClass", "System.Data.OleDb.OleDbCommandBuilder");
	
			defProvider.m_columnDelimiterPrefix = GetString("DefaultColumnDelimiterPrefix", "");
			defProvider.m_columnDelimiterSuffix = GetString("DefaultColumnDelimiterSuffix", "");
			defProvider.m_tableDelimiterPrefix = GetString("DefaultTableDelimiterPrefix", "");
			defProvider.m_tableDelimiterSuffix = GetString("DefaultTableDelimiterSuffix", "");

			defProvider.m_valueString = GetString("DefaultValueString", "@Value");
			defProvider.m_valueStringPrefix = GetString("DefaultValueStringPrefix", "");
			// Integer flags count as true only when greater than zero; 0 or a negative value turns
			// them off.
			defProvider.m_valueAddNumber = (GetInt("DefaultValueAddNumber", 1) > 0);

			defProvider.m_boolType = GetString("DefaultBoolType", "INTEGER");
			defProvider.m_integerType = GetString("DefaultIntegerType", "INTEGER");
			defProvider.m_realType = GetString("DefaultRealType", "REAL");
			defProvider.m_stringType = GetString("DefaultStringType", "VARCHAR(255)");
			defProvider.m_timeStampType = GetString("DefaultTimeStampType", "DATETIME");

			defProvider.m_enableTop = (GetInt("DefaultEnableTop", 1) > 0);

			defProvider.m_singleConnection = (GetInt("DefaultSingleConnection", 1) > 0);

			defProvider.m_millisecondPrecision = GetDouble("DefaultMillisecondPrecision", 1);

			SetDefaultProvider(defProvider);

			// Numbered entries run from 1 to Count, so Count=2 reads Provider1 and Provider2 along
			// with SaveMSec1, SaveMSec2 and the other numbered keys. A missing or empty ProviderN
			// name skips that slot entirely.
			int count = GetInt("Count", 0);
			for(int i=0; i<count; i++)
			{
				string entry = "Provider" + (i+1);

				string name = GetString(entry);
				if(name.Length > 0)
				{
					StDBProvider provider = new StDBProvider(name);
			
					entry = "SaveMSec" + (i+1);
					provider.m_saveMSec = GetInt(entry, defProvider.m_saveMSec);
			
					entry = "Assembly" + (i+1);
					provider.m_assembly = GetString(entry, defProvider.m_assembly);
					
					// Version and PublicKeyToken are not inherited from the default; when given,
					// they are appended to the assembly name as ", Version=..." and ",
					// PublicKeyToken=..." parts.
					entry = "Version" + (i+1);
					string assemblyVersion = GetString(entry, "");
					if(assemblyVersion.Length > 0)
					{
						provider.m_assembly = provider.m_assembly + ", Version=" + assemblyVersion;
					}

					entry = "PublicKeyToken" + (i+1);
					string assemblyToken = GetString(entry, "");
					if(assemblyToken.Length > 0)
					{
						provider.m_assembly = provider.m_assembly + ", PublicKeyToken=" + assemblyToken;
					}

					entry = "ConnectionClass" + (i+1);
					provider.m_connectionClass = GetString(entry, defProvider.m_connectionClass);

					entry = "DataAdapterClass" + (i+1);
					provider.m_dataAdapterClass = GetString(entry, defProvider.m_dataAdapterClass);

					entry = "CommandBuilderClass" + (i+1);
					provider.m_commandBuilderClass = GetString(entry, defProvider.m_commandBuilderClass);

					entry = "ColumnDelimiterPrefix" + (i+1);
					provider.m_columnDelimiterPrefix = GetString(entry, defProvider.m_columnDelimiterPrefix);
					entry = "ColumnDelimiterSuffix" + (i+1);
					provider.m_columnDelimiterSuffix = GetString(entry, defProvider.m_columnDelimiterSuffix);

					entry = "TableDelimiterPrefix" + (i+1);
					provider.m_tableDelimiterPrefix = GetString(entry, defProvider.m_tableDelimiterPrefix);
					entry = "TableDelimiterSuffix" + (i+1);
					provider.m_tableDelimiterSuffix = GetString(entry, defProvider.m_tableDelimiterSuffix);

					entry = "ValueString" + (i+1);
					provider.m_valueString = GetString(entry, defProvider.m_valueString);
					entry = "ValueStringPrefix" + (i+1);
					provider.m_valueStringPrefix = GetString(entry, defProvider.m_valueStringPrefix);
					entry = "ValueAddNumber" + (i+1);
					// The default's booleans are turned back into 1 or 0 so that GetInt can fall
					// back to them.
					provider.m_valueAddNumber = (GetInt(entry, (defProvider.m_valueAddNumber?1:0)) > 0);

					entry = "BoolType" + (i+1);
					provider.m_boolType = GetString(entry, defProvider.m_boolType);
					entry = "IntegerType" + (i+1);
					provider.m_integerType = GetString(entry, defProvider.m_integerType);
					entry = "RealType" + (i+1);
					provider.m_realType = GetString(entry, defProvider.m_realType);
					entry = "StringType" + (i+1);
					provider.m_stringType = GetString(entry, defProvider.m_stringType);
					entry = "TimeStampType" + (i+1);
					provider.m_timeStampType = GetString(entry, defProvider.m_timeStampType);

					entry = "EnableTop" + (i+1);
					provider.m_enableTop = (GetInt(entry, (defProvider.m_enableTop?1:0)) > 0);

					entry = "SingleConnection" + (i+1);
					provider.m_singleConnection = (GetInt(entry, (defProvider.m_singleConnection?1:0)) > 0);

					entry = "MillisecondPrecision" + (i+1);
					provider.m_millisecondPrecision = GetDouble(entry, defProvider.m_millisecondPrecision);
	
					AddProvider(provider);
				}
			} //for i
		} //ReadProviders


		/// <summary>
		/// With no numbered providers configured the list stays empty, so each call reads the
		/// settings again. Every part of the connection string that starts with "Provider=" (with
		/// or without one leading space) is checked, and the last such part wins. Its value is
		/// everything after the first '='.
		/// </summary>
		public static StDBProvider GetProvider(string connectionString)
		{
			if(providers.Count == 0)
			{
				ReadProviders();
			}
			string[] words = connectionString.Split(';');
			string providerName = null;
			for(int i=0; i<words.Length; i++)
			{
				if(words[i].StartsWith("Provider=") || words[i].StartsWith(" Provider="))
				{
					providerName = words[i].Substring(words[i].IndexOf("=")+1);
				} 
			}
			if(providerName == null)
			{
				return defaultProvider;
			}
			// Prefix matching in list order: a provider named "ABC" matches "Provider=abc.2", and
			// an earlier, shorter name takes priority over a later, longer one.
			providerName = providerName.ToUpper().Trim();
			for(int i=0; i<providers.Count; i++)
			{
				string name = ((StDBProvider)providers[i]).m_name;
				if(providerName.StartsWith(name))
				{
					return ((StDBProvider)providers[i]);
				}
			}

			return defaultProvider;
		}

		/// <summary>
		/// Numbered providers in configuration order; this order decides which provider wins the
		/// prefix match.
		/// </summary>
		private static ArrayList providers = new ArrayList(10);

		/// <summary>
		/// Null until ReadProviders runs.
		/// </summary>
		private static StDBProvider defaultProvider = null;
		private string m_name;
		private int m_saveMSec;
		private string m_assembly;
		private string m_connectionClass;
		private string m_dataAdapterClass;
		private string m_commandBuilderClass;
		private string m_columnDelimiterPrefix;
		private string m_columnDelimiterSuffix;
		private string m_tableDelimiterPrefix;
		private string m_tableDelimiterSuffix;
		private string m_valueString;
		private string m_valueStringPrefix;
		private bool m_valueAddNumber;
		private string m_boolType;
		private string m_integerType;
		private string m_realType;
		private string m_stringType;
		private string m_timeStampType;
		private bool m_enableTop;
		private bool m_singleConnection = true;
		private double m_millisecondPrecision;


		private static void AddProvider(StDBProvider provider)
		{
			providers.Add(provider);
		}
		private static void SetDefaultProvider(StDBProvider provider)
		{
			defaultProvider = provider;
		}

		/// <summary>
		/// These helpers read from the Providers section; the versions that take no default return
		/// an empty string or zero when the entry is missing.
		/// </summary>
		internal static string GetString(string entry)
		{
			return StDBSettings.GetString(ST_ADO_PROVIDERS_SECTION, entry);
		}
		internal static string GetString(string entry, string defaultValue)
		{
			return StDBSettings.GetString(ST_ADO_PROVIDERS_SECTION, entry, defaultValue);
		}
		internal static int GetInt(string entry)
		{
			return StDBSettings.GetInt(ST_ADO_PROVIDERS_SECTION, entry);
		}
		internal static int GetInt(string entry, int defaultValue)
		{
			return StDBSettings.GetInt(ST_ADO_PROVIDERS_SECTION, entry, defaultValue);
		}
		internal static double GetDouble(string entry)
		{
			return StDBSettings.GetDouble(ST_ADO_PROVIDERS_SECTION, entry);
		}
		internal static double GetDouble(string entry, double defaultValue)
		{
			return StDBSettings.GetDouble(ST_ADO_PROVIDERS_SECTION, entry, defaultValue);
		}

	} //class
} //namespace
