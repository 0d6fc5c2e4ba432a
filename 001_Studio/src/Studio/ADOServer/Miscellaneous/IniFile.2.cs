using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace Studio.ADOServer.Miscellaneous
{
	public class IniFile 
    {
        [DllImport("KERNEL32.DLL")]
        protected internal static extern int GetPrivateProfileString(String lpAppName, String lpKeyName, String lpDefault, System.Text.StringBuilder lpReturnedString, int nSize, String lpFileName);
        [DllImport("KERNEL32.DLL")]
        protected internal static extern int GetPrivateProfileInt(String lpAppName, String lpKeyName, int iDefault, String lpFileName);
        [DllImport("KERNEL32.DLL")]
        protected internal static extern bool WritePrivateProfileString(String lpAppName, String lpKeyName,String lpString, String lpFileName);
        private IniFile() {}
		/// <summary>
		/// Gets the iniValue.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <param name="section">The section.</param>
		/// <param name="key">The key.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns>The iniValue, or defaultValue if the file or key doesn't exist.</returns>
		public static string GetINIValue(string filename, string section, string key, string defaultValue)
		{
			if (File.Exists(filename) == false)
				return defaultValue;

			StringBuilder str = new StringBuilder(256);
			GetPrivateProfileString(section, key, defaultValue, str, str.Capacity, filename);
			return str.ToString();
		}
		/// <summary>
		/// Sets the iniValue.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <param name="section">The section.</param>
		/// <param name="key">The key.</param>
		/// <param name="sValue">The s value.</param>
		/// <returns></returns>
		public static bool WriteINIValue(string filename, string section, string key, string sValue)
		{
			if (File.Exists(filename) == false)
				return false;

			return WritePrivateProfileString(section, key, sValue, filename);
		}
		/// <summary>
		/// Gets the iniValue.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <param name="section">The section.</param>
		/// <param name="key">The key.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns>The iniValue, or defaultValue if the file or key doesn't exist.</returns>
		public static int GetINIInt(string filename, string section, string key, int defaultValue)
		{
			if (File.Exists(filename) == false)
				return defaultValue;

			return GetPrivateProfileInt(section, key, defaultValue, filename);
		}
		/// <summary>
		/// Gets the iniValue.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <param name="section">The section.</param>
		/// <param name="key">The key.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns>The iniValue, or defaultValue if the file or key doesn't exist.</returns>
		public static double GetINIDouble(string filename, string section, string key, double defaultValue)
		{
			if (File.Exists(filename) == false)
				return defaultValue;

			double result = defaultValue;

			string val = GetINIValue(filename, section, key, "");
			if (val != String.Empty)
			{
				try
				{
					result = Convert.ToDouble(val);
				}
				catch
				{
					result = defaultValue;
				}
			}
			return result;
		}

    } 
}
