using System;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
	public class StDBSettings
	{
		private static string ST_ADO_SETTINGS_INI_FILE;

		private static string FilePath 
        {
			get
			{
				if(ST_ADO_SETTINGS_INI_FILE == null)
				{
					ST_ADO_SETTINGS_INI_FILE = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
					ST_ADO_SETTINGS_INI_FILE = System.IO.Path.GetDirectoryName(ST_ADO_SETTINGS_INI_FILE);
					ST_ADO_SETTINGS_INI_FILE += "\\StADOSvr.ini";
					int n = ST_ADO_SETTINGS_INI_FILE.IndexOf(":\\");
					ST_ADO_SETTINGS_INI_FILE = ST_ADO_SETTINGS_INI_FILE.Substring(n+2);
				}
				return ST_ADO_SETTINGS_INI_FILE;
			}
        }

		private StDBSettings()
		{
		}

		/// <summary>
		/// Get string value from the configuration file 
		/// </summary>
		/// <param name="section">Section name</param>
		/// <param name="entry">Entry name</param>
		/// <returns>Value string. If value is missing, empty string is returned</returns>
		internal static string GetString(string section, string entry)
		{
			return GetString(section, entry, "");
		}

		/// <summary>
		/// Get string value from the configuration file
		/// </summary>
		/// <param name="section">Section name</param>
		/// <param name="entry">Entry name</param>
		/// <param name="defaultValue">Default value to be returned if value is missing</param>
		/// <returns>Value string. If value is missing, default is returned</returns>
		internal static string GetString(string section, string entry, string defaultValue)
		{
			string defaultValue2 = defaultValue == null ? "" : defaultValue;
			return IniFile.GetINIValue(FilePath, section, entry, defaultValue2);
		}

		/// <summary>
		/// Read integer value from the configuration file
		/// </summary>
		/// <param name="section">Section name</param>
		/// <param name="entry">Entry name</param>
		/// <returns>Integer value. If value is missing or is not integer, zero is returned</returns>
		internal static int GetInt(string section, string entry)
		{
			return GetInt(section, entry, 0);
		}

		/// <summary>
		/// Read integer value from the configuration file
		/// </summary>
		/// <param name="section">Section name</param>
		/// <param name="entry">Entry name</param>
		/// <param name="defaultValue">Default value to be returned if value is missing</param>
		/// <returns>Integer value. If value is missing or is not integer, default is returned</returns>
		internal static int GetInt(string section, string entry, int defaultValue)
		{
			return IniFile.GetINIInt(FilePath, section, entry, defaultValue);
		}

		/// <summary>
		/// Read floating-point value from the configuration file
		/// </summary>
		/// <param name="section">Section name</param>
		/// <param name="entry">Entry name</param>
		/// <returns>Floating-point value. If value is missing or is not float, zero is returned</returns>
		internal static double GetDouble(string section, string entry)
		{
			return GetDouble(section, entry, 0);
		}

		/// <summary>
		/// Read floating-point value from the configuration file
		/// </summary>
		/// <param name="section">Section name</param>
		/// <param name="entry">Entry name</param>
		/// <param name="defaultValue">Default value to be returned if value is missing</param>
		/// <returns>Floating-point value. If value is missing or is not float, default is returned</returns>
		internal static double GetDouble(string section, string entry, double defaultValue)
		{
			return IniFile.GetINIDouble(FilePath, section, entry, defaultValue);
		}


	} //class
} //namespace
