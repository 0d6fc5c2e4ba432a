/*
 * Describes each ADO.NET provider the gateway can use, read from the Providers section of
 * StADOSvr.ini next to the assembly. The first GetProvider call, or any call while the list is
 * empty, runs ReadProviders. ReadProviders builds a default provider from Default* keys and one
 * provider per numbered ProviderN entry, and each unset key falls back to the default's value.
 * GetProvider picks a provider by the Provider= part of a connection string. Instances load the
 * provider assembly by reflection to create connection, adapter and command builder objects, and
 * supply delimiters, parameter naming, SQL type names and paging flags for SQL building.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.ADO
{
    // StDBProvider class reads its configuration from the StADOSvr.ini file (same folder as the assembly).
    // The default provider is used for unspecified providers
    internal class StDBProvider
    {
        const string ST_ADO_PROVIDERS_SECTION = "Providers";

        // global management
        static ArrayList providers = new ArrayList(10);
        /// <summary>
        /// Used when a connection string has no Provider= part or no registered name matches; each
        /// ReadProviders call replaces it.
        /// </summary>
        static StDBProvider defaultProvider = null;
        /// <summary>
        /// Full path of the INI file, set at the start of ReadProviders before any GetString/GetInt
        /// call; null until then.
        /// </summary>
        static string ST_ADO_SETTINGS_INI_FILE = null;

        // provider's name
        string name;

        // save time in milliseconds
        int saveMSec;

        // ADO provider's data
        string assembly;
        string connectionClass;
        string dataAdapterClass;
        string commandBuilderClass;

        // delimiters for index names
        string columnDelimiterPrefix;
        string columnDelimiterSuffix;

        // delimiters for table names
        string tableDelimiterPrefix;
        string tableDelimiterSuffix;

        // value string. "@Value" is first choice
        string valueString;
        string valueStringPrefix;

        // boolean defining if a number is added in front of value string parameters
        bool valueAddNumber;

        // database data types used to create log tables
        string boolType;
        string integerType;
        string realType;
        string stringType;
        string timeStampType;

        // if "SELECT ... TOP ... FROM" clause is enabled
        bool enableTop;
        bool enableRowCount;
        bool enableLimit;

        // if provider supports multiple transaction connections.
        // SQL server & SQLite do not
        bool singleConnection = true;

        /// <summary>
        /// Names are stored upper-case so GetProvider can match them against an upper-cased
        /// Provider= value; a null name throws here.
        /// </summary>
        public StDBProvider(string name)
        {
            this.name = name.ToUpper();
        }

        // properties
        public string Name
        {
            get
            {
                return name;
            }
        }
        public string ConnectionClass
        {
            get
            {
                return connectionClass;
            }
        }
        public bool EnableTop
        {
            get
            {
                return enableTop;
            }
        }
        public bool EnableRowCount
        {
            get
            {
                return enableRowCount;
            }
        }
        public bool EnableLimit
        {
            get
            {
                return enableLimit;
            }
        }
        public bool SingleConnection
        {
            get
            {
                return singleConnection;
            }
        }
        public bool ValueAddNumber
        {
            get
            {
                return valueAddNumber;
            }
        }
        public int SaveMSec
        {
            get
            {
                return saveMSec;
            }
        }
        public string ValueString
        {
            get
            {
                return valueString;
            }
        }
        public string ValueStringPrefix
        {
            get
            {
                return valueStringPrefix;
            }
        }

        // get SQLtype based on the ISAD type
        public string GetSqlType(int type)
        {
            // Maps the numeric type code to the configured SQL type name; code 4 and anything
            // outside 0 to 5 give null, so callers must handle a missing type.
            switch (type)
            {
                case 0:
                    return boolType;
                case 1:
                    return integerType;
                case 2:
                    return realType;
                case 3:
                    return stringType;
                case 5:
                    return timeStampType;
                default:
                    return null;
            }
        }
        // add delimiters
        internal string GetTable(string name)
        {
            // Wraps a name in the configured delimiters, e.g. prefix "[" and suffix "]" turn Log
            // into [Log]; empty delimiters, the default, leave the name unchanged.
            return tableDelimiterPrefix + name + tableDelimiterSuffix;
        }
        internal string GetColumn(string name)
        {
            return columnDelimiterPrefix + name + columnDelimiterSuffix;
        }
        // build provider object and return IDbConnection interface
        internal IDbConnection GetConnectionClass()
        {
            StDBProvider provider = this;

            try
            {
                // A null assembly means none was found by partial name; errors while creating or
                // casting the instance are logged and also give null.
                Assembly assemb = LoadAssembly(provider.assembly);

                if (assemb == null)
                    return null;

                // CreateInstance needs the full type name and a public parameterless constructor;
                // an unknown type name yields null rather than an exception.
                return (IDbConnection)assemb.CreateInstance(provider.connectionClass);
            }
            catch (Exception e)
            {
                // Only this method adds the assembly name to the logged message.
                StDB.Log(LogType.error, e.Message + "[" + provider.assembly + "]");
                return null;
            }
        }
        // build provider object and return IDbDataAdapter interface
        internal IDbDataAdapter GetDataAdapterClass()
        {
            StDBProvider provider = this;
            try
            {
                Assembly assemb = LoadAssembly(provider.assembly);

                if (assemb == null)
                    return null;

                return (IDbDataAdapter)assemb.CreateInstance(provider.dataAdapterClass);
            }
            catch (Exception e)
            {
                StDB.Log(LogType.error, e.Message);
                return null;
            }
        }
        // load an assembly by its partial name
        private static Assembly LoadAssembly(String assembly)
        {
            // Accepts a plain name or the display name with Version and PublicKeyToken that
            // ReadProviders may build; returns null when nothing is found.
            return Assembly.LoadWithPartialName(assembly);
        }
        // build provider object and return constructed ICommandBuilder interface
        internal object GetCommandBuilder(IDbDataAdapter adapter)
        {
            StDBProvider provider = this;

            try
            {
                Assembly assemb = LoadAssembly(provider.assembly);
                object[] param = { adapter };

                if (assemb == null)
                    return null;

                Type sType = assemb.GetType(provider.commandBuilderClass);
                // The constructor is looked up by the adapter's exact runtime type, e.g. an
                // OleDbDataAdapter selects OleDbCommandBuilder(OleDbDataAdapter); a null adapter
                // or a missing constructor throws here, is logged and gives null.
                ConstructorInfo sConst = sType.GetConstructor(new Type[] { param[0].GetType() });

                return sConst.Invoke(param);
            }
            catch (Exception e)
            {
                StDB.Log(LogType.error, e.Message);
                return null;
            }
        }
        // reset provider to empty state
        public static void ResetProviders()
        {
            // Only the specialized list is cleared; the default provider stays until the next
            // ReadProviders replaces it.
            providers.Clear();
        }
        // read/intialize providers
        static void ReadProviders()
        {
            ST_ADO_SETTINGS_INI_FILE = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
            ST_ADO_SETTINGS_INI_FILE += "\\StADOSvr.ini";
            // CodeBase is a file URI, so GetDirectoryName yields a string such as file:\C:\App;
            // cutting through the first ":\" turns file:\C:\App\StADOSvr.ini into
            // C:\App\StADOSvr.ini.
            int pos = ST_ADO_SETTINGS_INI_FILE.IndexOf(":\\");
            ST_ADO_SETTINGS_INI_FILE = ST_ADO_SETTINGS_INI_FILE.Substring(pos + 2);

            // reset providers
            ResetProviders();

            // get default provider
            StDBProvider defProv = new StDBProvider("Default");

            // --- Common provider properties

            // save time in milliseconds
            defProv.saveMSec = GetInt("DefaultSaveMSec", 3);

            // assembly & class initialization
            defProv.assembly = GetString("DefaultAssembly", "System.Data");

            // ADO classes
            defProv.connectionClass = GetString("DefaultConnectionClass", "System.Data.OleDb.OleDbConnection");
            // Without Default* keys the default provider uses the OleDb classes from System.Data,
            // so connection strings with no recognised provider go through OleDb.
            defProv.dataAdapterClass = GetString("DefaultDataAdapterClass", "System.Data.OleDb.OleDbDataAdapter");
            defProv.commandBuilderClass = GetString("DefaultCommandBuilderClass", "System.Data.OleDb.OleDbCommandBuilder");

            // delimiter specification
            defProv.columnDelimiterPrefix = GetString("DefaultColumnDelimiterPrefix", "");
            defProv.columnDelimiterSuffix = GetString("DefaultColumnDelimiterSuffix", "");
            defProv.tableDelimiterPrefix = GetString("DefaultTableDelimiterPrefix", "");
            defProv.tableDelimiterSuffix = GetString("DefaultTableDelimiterSuffix", "");

            // value string initialization
            defProv.valueString = GetString("DefaultValueString", "@Value");
            defProv.valueStringPrefix = GetString("DefaultValueStringPrefix", "");
            // Flags are stored in the INI as integers; any value above zero means true, so 0 or a
            // negative number disables the feature.
            defProv.valueAddNumber = (GetInt("DefaultValueAddNumber", 1) > 0);

            // data types
            defProv.boolType = GetString("DefaultBoolType", "INTEGER");
            defProv.integerType = GetString("DefaultIntegerType", "INTEGER");
            defProv.realType = GetString("DefaultRealType", "REAL");
            defProv.stringType = GetString("DefaultStringType", "VARCHAR(255)");
            defProv.timeStampType = GetString("DefaultTimeStampType", "DATETIME");

            // support for "SELECT ... TOP ..." clause
            defProv.enableTop = (GetInt("DefaultEnableTop", 1) > 0);

            // support for "SELECT ... SQL_CALC_FOUND_ROWS & LIMIT" statement
            defProv.enableRowCount = (GetInt("DefaultEnableRowCount", 0) > 0);

            // support for "LIMIT" statement
            defProv.enableLimit = (GetInt("DefaultEnableLimit", 0) > 0);

            // multiple transaction object support
            defProv.singleConnection = (GetInt("DefaultSingleConnection", 1) > 0);

            // read default provider properties
            SetDefaultProvider(defProv);

            // read specialized tags
            int count = GetInt("Count");

            // Provider entries are numbered from 1 to Count, and a missing Count reads as 0, so
            // only the default exists; an empty ProviderN is skipped but later numbers still
            // count.
            for (int i = 0; i < count; i++)
            {
                // read provider's name
                String name = "Provider" + (i + 1);

                name = GetString(name);

                // GetString falls back to an empty string, so a missing ProviderN entry is skipped
                // rather than failing.
                if (name.Length > 0)
                {
                    // initialize provider
                    StDBProvider p = new StDBProvider(name);

                    // save time in milliseconds
                    name = "SaveMSec" + (i + 1);
                    // Each numbered key falls back to the default provider's value, so a provider
                    // only needs the keys that differ, e.g. Provider2=MYSQL with only
                    // EnableLimit2=1 inherits everything else.
                    p.saveMSec = GetInt(name, defProv.saveMSec);

                    // assembly & class initialization
                    name = "Assembly" + (i + 1);
                    p.assembly = GetString(name, defProv.assembly);

                    // assembly Version
                    name = "Version" + (i + 1);
                    // Version and PublicKeyToken are appended to form an assembly display name,
                    // e.g. Assembly1=X with only PublicKeyToken1 set becomes "X,
                    // PublicKeyToken=<token>"; both empty leave the plain name.
                    name = GetString(name, "");
                    if (name.Length > 0)
                        p.assembly = p.assembly + ", Version=" + name;

                    // assembly PublicKeyToken
                    name = "PublicKeyToken" + (i + 1);
                    name = GetString(name, "");
                    if (name.Length > 0)
                        p.assembly = p.assembly + ", PublicKeyToken=" + name;

                    // ADO classes
                    name = "ConnectionClass" + (i + 1);
                    p.connectionClass = GetString(name, defProv.connectionClass);

                    name = "DataAdapterClass" + (i + 1);
                    p.dataAdapterClass = GetString(name, defProv.dataAdapterClass);

                    name = "CommandBuilderClass" + (i + 1);
                    p.commandBuilderClass = GetString(name, defProv.commandBuilderClass);

                    // delimiter specification
                    name = "ColumnDelimiterPrefix" + (i + 1);
                    p.columnDelimiterPrefix = GetString(name, defProv.columnDelimiterPrefix);

                    name = "ColumnDelimiterSuffix" + (i + 1);
                    p.columnDelimiterSuffix = GetString(name, defProv.columnDelimiterSuffix);

                    name = "TableDelimiterPrefix" + (i + 1);
                    p.tableDelimiterPrefix = GetString(name, defProv.tableDelimiterPrefix);

                    name = "TableDelimiterSuffix" + (i + 1);
                    p.tableDelimiterSuffix = GetString(name, defProv.tableDelimiterSuffix);

                    // value string initialization
                    name = "ValueString" + (i + 1);
                    p.valueString = GetString(name, defProv.valueString);

                    name = "ValueStringPrefix" + (i + 1);
                    p.valueStringPrefix = GetString(name, defProv.valueStringPrefix);

                    name = "ValueAddNumber" + (i + 1);
                    // Boolean defaults are passed back as 1 or 0 so the same above-zero rule
                    // applies as for the default provider.
                    p.valueAddNumber = (GetInt(name, defProv.valueAddNumber ? 1 : 0) > 0);

                    // data types
                    name = "BoolType" + (i + 1);
                    p.boolType = GetString(name, defProv.boolType);

                    name = "IntegerType" + (i + 1);
                    p.integerType = GetString(name, defProv.integerType);

                    name = "RealType" + (i + 1);
                    p.realType = GetString(name, defProv.realType);

                    name = "StringType" + (i + 1);
                    p.stringType = GetString(name, defProv.stringType);

                    name = "TimeStampType" + (i + 1);
                    p.timeStampType = GetString(name, defProv.timeStampType);

                    // support for "SELECT ... TOP ..." clause
                    name = "EnableTop" + (i + 1);
                    p.enableTop = (GetInt(name, defProv.enableTop ? 1 : 0) > 0);

                    // support for "SELECT ... SQL_CALC_FOUND_ROWS & LIMIT ..." statement
                    name = "EnableRowCount" + (i + 1);
                    p.enableRowCount = (GetInt(name, defProv.enableRowCount ? 1 : 0) > 0);

                    // support for "LIMIT" statement
                    name = "EnableLimit" + (i + 1);
                    p.enableLimit = (GetInt(name, defProv.enableLimit ? 1 : 0) > 0);

                    // multiple transaction object support
                    name = "SingleConnection" + (i + 1);
                    p.singleConnection = (GetInt(name, defProv.singleConnection ? 1 : 0) > 0);

                    // add provider to array
                    AddProvider(p);
                }
            }
        }
        // get a provider
        public static StDBProvider GetProvider(String connectionString)
        {
            // The list is read lazily; if the INI defines no specialized providers, the list stays
            // empty and the INI is read again on every call.
            if (providers.Count == 0)
                ReadProviders();

            // A string like "Data Source=db; Provider=SQLOLEDB.1" splits on ';'; only parts
            // starting with "Provider=" or " Provider=" count, matched case-sensitively, and the
            // last such part wins because the loop does not stop.
            String[] cs = connectionString.Split(new Char[] { ';' });
            String provName = null;

            // first get provider specific name
            for (int i = 0; i < cs.Length; i++)
            {
                if (cs[i].StartsWith("Provider=") || cs[i].StartsWith(" Provider="))
                    provName = cs[i].Substring(cs[i].IndexOf("=") + 1);
            }

            // no provider found return default provider
            if (provName == null)
                return defaultProvider;

            // Upper-casing and trimming let the value match the upper-case stored names, e.g.
            // "sqloledb.1 " becomes "SQLOLEDB.1".
            provName = provName.ToUpper().Trim();

            // get specialized provider from providers
            for (int i = 0; i < providers.Count; i++)
            {
                // Prefix match in INI order: "SQLOLEDB.1" matches a provider named SQLOLEDB, but a
                // shorter name listed earlier, such as SQL, would be taken first.
                if (provName.StartsWith(((StDBProvider)providers[i]).name))
                    return (StDBProvider)providers[i];
            }

            // no provider found return default provider
            return defaultProvider;
        }
        // activate provider
        public static void AddProvider(StDBProvider provider)
        {
            // No duplicate check; GetProvider returns the first added provider whose name prefixes
            // the requested one.
            providers.Add(provider);
        }
        // activate default provider
        public static void SetDefaultProvider(StDBProvider provider)
        {
            defaultProvider = provider;
        }
        // get string value
        private static string GetString(string entry)
        {
            return GetString(entry, "");
        }
        private static string GetString(string entry, string defaultValue)
        {
            // A null default is replaced by an empty string before the INI lookup.
            return IniFile.GetINIValue(ST_ADO_SETTINGS_INI_FILE, ST_ADO_PROVIDERS_SECTION, entry, defaultValue ?? "");
        }

        // get integer value
        private static int GetInt(string entry)
        {
            return GetInt(entry, 0);
        }
        private static int GetInt(string entry, int defaultValue)
        {
            return IniFile.GetINIInt(ST_ADO_SETTINGS_INI_FILE, ST_ADO_PROVIDERS_SECTION, entry, defaultValue);
        }
    } // end of StDBProvider class
}
