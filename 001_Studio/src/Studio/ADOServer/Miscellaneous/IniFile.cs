/*
 * Reads and writes INI settings through the Windows private-profile functions in kernel32, wrapped
 * by static helpers that hand back the caller's default when the file is absent. Reads never
 * create files. WriteINIValue creates the file and its folder only when the target is the per-user
 * path built by GetIniPublicFile, and refuses any other missing file. GetINIDouble is layered on
 * GetINIValue, and CanWrite tests write access by briefly opening an existing file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Studio.ADOServer.Miscellaneous
{
    /// <summary>
    ///  INI file management class
    /// </summary>
    ///
    public class IniFile
    {
        /// <summary>
        ///  Looks for a value from a specific section and key name
        /// </summary>
        /// <param name="lpAppName">Section name in the INI file</param>
        /// <param name="lpKeyName">Key name for which to retrieve value</param>
        /// <param name="lpDefault">Value used if key is not found</param>
        /// <param name="lpReturnedString">Location where the retrieved value will be written</param>
        /// <param name="nSize">Maximum number of characters to write in returned string</param>
        /// <param name="lpFileName">File to open</param>
        /// <returns>Number of characters written in buffer</returns>
        [DllImport("KERNEL32.DLL")]
        protected internal static extern int GetPrivateProfileString(string lpAppName, string lpKeyName,
          string lpDefault, StringBuilder lpReturnedString,
          int nSize, string lpFileName);

        /// <summary>
        /// Looks for the value of an entry from a section and key name
        /// </summary>
        /// <param name="lpAppName">Section name in the INI file</param>
        /// <param name="lpKeyName">Key name for which to retrieve value</param>
        /// <param name="iDefault">Value used if key is not found</param>
        /// <param name="lpFileName">File to open</param>
        /// <returns>Value associated with specified key</returns>
        [DllImport("KERNEL32.DLL")]
        protected internal static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName,
          int iDefault, string lpFileName);

        /// <summary>
        ///  Writes new values to .ini file
        /// </summary>
        /// <param name="lpAppName">Section name in the INI file</param>
        /// <param name="lpKeyName">Key name for which to retrieve value</param>
        /// <param name="lpString">Specific buffer to write</param>
        /// <param name="lpFileName">File to open</param>
        /// <returns></returns>
        [DllImport("KERNEL32.DLL")]
        protected internal static extern Boolean WritePrivateProfileString(string lpAppName, string lpKeyName,
          string lpString, string lpFileName);

        /// <summary>
        /// The private constructor blocks instances; every member is static.
        /// </summary>
        private IniFile() { }
        public static string GetINIValue(string filename, string section, string key, string defaultValue)
        {
            // Checking existence first means a lookup against a missing file returns defaultValue
            // without calling into kernel32 at all.
            if (!File.Exists(filename))
                return defaultValue;

            // The capacity is passed as nSize, so the native call writes at most 256 characters
            // including its terminator, and longer stored values come back shortened.
            StringBuilder value = new StringBuilder(256);
            // The returned character count is ignored; the builder's contents are the result, and
            // the native call copies defaultValue into it when the key is absent.
            GetPrivateProfileString(section, key, defaultValue, value, value.Capacity, filename);

            return value.ToString();
        }
        /// <summary>
        /// Returns false without writing when the file is missing and is not the public file;
        /// otherwise returns the native call's success flag.
        /// </summary>
        public static bool WriteINIValue(string filename, string section, string key, string sValue)
        {
            // to be able to write to the ini file, we must create it if it does not exist
            if (!File.Exists(filename))
            {
                // we only create public ini files
                if (filename.Equals(GetIniPublicFile()))
                {
                    // The folder is created first because File.Create fails when the parent
                    // directory does not exist; CreateDirectory does nothing if it already does.
                    Directory.CreateDirectory(Path.GetDirectoryName(filename));
                    // Close releases the handle at once so the native writer can open the new
                    // empty file.
                    File.Create(filename).Close();
                }
                else
                    return false;
            }
            return WritePrivateProfileString(section, key, sValue, filename);
        }

        /// <summary>
        /// Returns the name of the INI file, used by StADOSvr, in the public folder
        /// It will return the full path in the user AppData folder
        /// </summary>
        /// <returns></returns>
        public static string GetIniPublicFile()
        {
            // The path is rebuilt on each call from the current user's roaming application-data
            // folder; WriteINIValue compares against it with an exact, case-sensitive match, so a
            // differently cased or relative spelling counts as another file.
            string str = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Studio ADO Gateway";
            str += "\\StADOSvr.ini";
            return str;
        }

        /// <summary>
        ///  Returns a integer value from a specific INI file section and key name. If the key doesn't exist, the defaultValue is
        ///  returned.
        /// </summary>
        /// <param name="filename">Name of the INI file to open</param>
        /// <param name="section">Section name to look into</param>
        /// <param name="key">Key name to find in the section</param>
        /// <param name="defaultValue">Default value to return if the key is not found</param>
        /// <returns></returns>
        public static int GetINIInt(string filename, string section, string key, int defaultValue)
        {
            if (!File.Exists(filename))
                return defaultValue;
            // Once the file exists, the native function does the parsing and supplies defaultValue
            // for a missing key.
            return GetPrivateProfileInt(section, key, defaultValue, filename);
        }

        /// <summary>
        ///  Returns a floating point value from a specific INI file section and key name. If the key doesn't exist, the defaultValue is
        ///  returned.
        /// </summary>
        /// <param name="filename">Name of the INI file to open</param>
        /// <param name="section">Section name to look into</param>
        /// <param name="key">Key name to find in the section</param>
        /// <param name="defaultValue">Default value to return if the key is not found</param>
        /// <returns></returns>
        public static double GetINIDouble(string filename, string section, string key, double defaultValue)
        {
            if (!File.Exists(filename))
                return defaultValue;

            double result = defaultValue;
            // An empty default lets a missing key be told apart from a present one, since only a
            // non-empty string goes on to parsing.
            string value = IniFile.GetINIValue(filename, section, key, "");

            if (value != string.Empty)
            {
                try { result = Convert.ToDouble(value); }
                catch { result = defaultValue; }
            }
            return result;
        }

        /// <summary>
        ///  Returns true if the specified file can be opened for Writing
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool CanWrite(string filename)
        {
            // A missing file reports false rather than being created, so only existing files are
            // tested.
            if (!File.Exists(filename))
                return false;
            try
            {
                // Opening for write fails on a read-only attribute, a sharing lock held elsewhere
                // or missing permission, and any such exception becomes false.
                FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Write);
                fs.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
