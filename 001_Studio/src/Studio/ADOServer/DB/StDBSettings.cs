/*
 * Reads and writes the gateway's INI settings through IniFile, using two files, both named
 * StADOSvr.ini. The one beside the executing assembly holds the communication and historian
 * entries, and the one under the user's application-data folder holds the log entries. The generic
 * GetString, GetInt and GetDouble read the assembly-side file with a default. The named settings
 * come in pairs: a setter that writes only when given a value and then reads the entry back, and a
 * getter that turns the stored integer into a bool. Both paths are computed on first use and
 * cached in static fields.
 */
using System;
using System.IO;
using System.Reflection;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
    /// <summary>
    /// This class handles the INI settings as well as some other global settings.  It is a static class.
    /// </summary>
    public class StDBSettings
    {
        /// <summary>
        /// Private constructor, because every member is static.
        /// </summary>
        private StDBSettings()
        {
        }

        #region Property

        private static string FilePath
        {
            get
            {
                // The path is built once and cached, and Location is the loaded assembly's file,
                // so the INI sits in the same folder as that file.
                if (ST_ADO_SETTINGS_INI_FILE == null)
                {
                    ST_ADO_SETTINGS_INI_FILE = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "StADOSvr.ini");
                }
                return ST_ADO_SETTINGS_INI_FILE;
            }
        }

        private static string PublicFilePath
        {
            get
            {
                if (ST_ADO_SETTINGS_INI_FILE_PUBLIC == null)
                {
                    // ApplicationData is per-user, so each user gets separate log settings, and
                    // the folder and file name are joined with literal backslashes rather than
                    // Path.Combine.
                    ST_ADO_SETTINGS_INI_FILE_PUBLIC = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Studio ADO Gateway";
                    ST_ADO_SETTINGS_INI_FILE_PUBLIC += "\\StADOSvr.ini";
                }
                return ST_ADO_SETTINGS_INI_FILE_PUBLIC;
            }
        }

        #endregion

        internal static string GetString(string section, string entry)
        {
            return GetString(section, entry, "");
        }
        
        internal static string GetString(string section, string entry, string defaultValue)
        {
            // A null default is turned into an empty string before it reaches IniFile.
            string retStr = (defaultValue==null) ? "" : defaultValue;
            return IniFile.GetINIValue(FilePath, section, entry, retStr);
        }

        internal static int GetInt(string section, string entry)
        {
            return GetInt(section, entry, 0);
        }
        
        internal static int GetInt(string section, string entry, int defaultValue)
        {
            return IniFile.GetINIInt(FilePath, section, entry, defaultValue);
        }

        internal static double GetDouble(string section, string entry)
        {
            return GetDouble(section, entry, 0.0);
        }
        
        internal static double GetDouble(string section, string entry, double defaultValue)
        {
            return IniFile.GetINIDouble(FilePath, section, entry, defaultValue);
        }


        /// <summary>
        /// Get/Set functions that handle every setting in the INI file.
        /// </summary>
        internal static int TcpIpSecureChannel(int defaultReturnValue, Nullable<Boolean> enable)
        {
            //Key information laid out in terms the programmer can understand.
            string section = "Communication";
            // This uses the same section and entry as GetTcpIpSecureChannel. A true value stores
            // 1, false stores 0, and null leaves the file untouched and only reads it.
            string entry =  "TcpIpSecureChannel";

            //If the user asks us to set this key, go ahead and do it.
            if (enable != null)
                IniFile.WriteINIValue(FilePath, section, entry, (bool)enable ? @"1" : @"0");

            //Now fetch the key and return back the value of the key or "defaultReturnValue"
            //if the key is not found.
            return IniFile.GetINIInt(FilePath, section, entry, defaultReturnValue);
        }

        /// <summary>
        /// Returns the raw stored integer, so a hand-edited value such as 2 comes back as 2 here,
        /// while GetIntegratedSecurity reports it as false.
        /// </summary>
        internal static int IntegratedSecurity(int defaultReturnValue, Nullable<Boolean> enable)
        {
            string section = "Historian";
            string entry =  "WWIntegratedSecurity";

            if (enable != null)
                IniFile.WriteINIValue(FilePath, section, entry, (bool)enable ? @"1" : @"0");

            return IniFile.GetINIInt(FilePath, section, entry, defaultReturnValue);
        }

        /// <summary>
        /// Log settings go to PublicFilePath instead of FilePath, for both the write and the
        /// read-back.
        /// </summary>
        internal static int ShowLog(int defaultReturnValue, Nullable<Boolean> enable)
        {
            string section = "Log";
            string entry =  "ShowLog";

            if (enable != null)
                IniFile.WriteINIValue(PublicFilePath, section, entry, (bool)enable ? @"1" : @"0");

            return IniFile.GetINIInt(PublicFilePath, section, entry, defaultReturnValue);
        }

        internal static int TraceLevel(int defaultReturnValue, Nullable<Int32> level)
        {
            string section = "Log";
            string entry =  "TraceLevel";

            // Unlike the bool setters, this stores the level as its decimal text, for example
            // level 3 is written as "3".
            if (level != null)
                IniFile.WriteINIValue(PublicFilePath, section, entry, ((int)level).ToString());

            return IniFile.GetINIInt(PublicFilePath, section, entry, defaultReturnValue);
        }

        /// <summary>
        /// This handles the log's DateTime entry, not the System.DateTime type, and follows the
        /// same write-then-read pattern as ShowLog.
        /// </summary>
        internal static int DateTime(int defaultReturnValue, Nullable<Boolean> enable)
        {
            string section = "Log";
            string entry =  "DateTime";

            if (enable != null)
                IniFile.WriteINIValue(PublicFilePath, section, entry, (bool)enable ? @"1" : @"0");

            return IniFile.GetINIInt(PublicFilePath, section, entry, defaultReturnValue);
        }

        internal static int MessageType(int defaultReturnValue, Nullable<Boolean> enable)
        {
            string section = "Log";
            string entry =  "MessageType";

            if (enable != null)
                IniFile.WriteINIValue(PublicFilePath, section, entry, (bool)enable ? @"1" : @"0");

            return IniFile.GetINIInt(PublicFilePath, section, entry, defaultReturnValue);
        }

        /// <summary>
        /// This checks only FilePath and says nothing about whether PublicFilePath, where the log
        /// settings live, can be written.
        /// </summary>
        internal static bool CanWriteToINI()
        {
            return IniFile.CanWrite(FilePath);
        }

        internal static bool GetTcpIpSecureChannel()
        {
            string section = "Communication";
            string entry =  "TcpIpSecureChannel";

            int defaultReturnValue = 0;

            // Only a stored 1 counts as true, so 0, 2 or a missing entry (default 0) all give
            // false.
            return (IniFile.GetINIInt(FilePath, section, entry, defaultReturnValue) == 1) ? true : false;
        }

        internal static bool GetIntegratedSecurity()
        {
            string section = "Historian";
            string entry =  "WWIntegratedSecurity";

            int defaultReturnValue = 0;

            return (IniFile.GetINIInt(FilePath, section, entry, defaultReturnValue) == 1) ? true : false;
        }

        internal static bool GetShowLog()
        {
            string section = "Log";
            string entry =  "ShowLog";

            int defaultReturnValue = 0;

            return (IniFile.GetINIInt(PublicFilePath, section, entry, defaultReturnValue) == 1) ? true : false;
        }

        internal static bool GetDateTime()
        {
            string section = "Log";
            string entry =  "DateTime";

            int defaultReturnValue = 0;

            return (IniFile.GetINIInt(PublicFilePath, section, entry, defaultReturnValue) == 1) ? true : false;
        }

        internal static bool GetMessageType()
        {
            string section = "Log";
            string entry =  "MessageType";

            // With a default of 1, a missing MessageType entry reads as true, unlike the other log
            // flags.
            int defaultReturnValue = 1;

            return (IniFile.GetINIInt(PublicFilePath, section, entry, defaultReturnValue) == 1) ? true : false;
        }

        internal static int GetTraceLevel()
        {
            string section = "Log";
            string entry =  "TraceLevel";

            // A missing TraceLevel falls back to the information member of LogType, cast to int.
            int defaultReturnValue = (int)LogType.information;

            return IniFile.GetINIInt(PublicFilePath, section, entry, defaultReturnValue);
        }

        /// <summary>
        /// Same write-then-read pattern as TcpIpSecureChannel, in the Communication section of
        /// FilePath.
        /// </summary>
        internal static int AutoTrustCerts(int defaultReturnValue, Nullable<Boolean> enable)
        {
            string section = "Communication";
            string entry =  "AutoTrustCerts";

            if (enable != null)
                IniFile.WriteINIValue(FilePath, section, entry, (bool)enable ? @"1" : @"0");

            return IniFile.GetINIInt(FilePath, section, entry, defaultReturnValue);
        }

        internal static bool GetAutoTrustCerts()
        {
            string section = "Communication";
            string entry =  "AutoTrustCerts";

            int defaultReturnValue = 0;

            return (IniFile.GetINIInt(FilePath, section, entry, defaultReturnValue) == 1) ? true : false;
        }

        internal static int GetConnectTimeOut()
        {
            string section = "Historian";
            string entry =  "WWConnectTimeOut";

            // This goes through GetInt, so it reads FilePath and returns 30000 when the entry is
            // absent.
            int defaultReturnValue = 30000;

            return GetInt(section, entry, defaultReturnValue);
        }

        internal static bool GetAllowUntrustedConnection()
        {
            string section = "Historian";
            string entry =  "WWAllowUntrustedConnection";

            int defaultReturnValue = 0;

            // Any nonzero value counts as true here, unlike the == 1 tests above, so a stored 2
            // allows untrusted connections.
            return GetInt(section, entry, defaultReturnValue) != 0;
        }


        /// <summary>
        /// Both paths stay null until the first property read computes and caches them.
        /// </summary>
        private static string ST_ADO_SETTINGS_INI_FILE = null;
        private static string ST_ADO_SETTINGS_INI_FILE_PUBLIC = null;
    }
}
