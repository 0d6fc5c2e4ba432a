/*
 * Locates, lists and reads cloud historian connection files with the .woconn extension. Files live
 * in a connection folder under the roaming application data directory, which GetConfigPath creates
 * on demand. They may also sit in a second folder from GetWonderareOnlineConfigPath, which is read
 * but never created. Lookups try the first folder and fall back to the second; every method logs
 * failures and returns an empty result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.ADO
{
    public class StWWCloudConfigFile
    {
        #region// Methods

        public static string GetWonderareOnlineConfigPath()
        {
            try
            {
                String path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                // Both path methods end in a backslash so callers can append a name and extension
                // directly; on failure the empty string turns that into a bare relative file name.
                path = Path.Combine(path, @"Studio ADO Gateway\Wonderware Online Connections\");

                return path;
            }

            catch (Exception ex)
            {
                StDB.Log(LogType.error, string.Format("Failed to get AVEVA Insight connection path. (Error: {0})", ex.Message));
                return "";
            }

        }

        public static string GetConfigPath()
        {
            try
            {
                String path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                path = Path.Combine(path, @"Studio ADO Gateway\AVEVA Insight Connections\");

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                return path;
            }
            catch (Exception ex)
            {
                StDB.Log(LogType.error, string.Format("Failed to get AVEVA Insight connection path. (Error: {0})", ex.Message));
                return "";
            }
        }

        public static List<String> GetConfigFileNames()
        {
            try
            {
                // Names from both folders are appended in that order; a name present in both
                // appears twice.
                String[] files = Directory.GetFiles(GetConfigPath(), "*.woconn");
                List<String> file_names = new List<string>();

                FillFilesArray(files, file_names);

                String woPath = GetWonderareOnlineConfigPath();
                if (Directory.Exists(woPath))
                {
                    String[] woFiles = Directory.GetFiles(woPath, "*.woconn");
                    FillFilesArray(woFiles, file_names);
                }

                return file_names;
            }
            catch (Exception ex)
            {
                StDB.Log(LogType.error, string.Format("Failed to get AVEVA Insight connection files. (Error: {0})", ex.Message));
                return new List<string>();
            }
        }

        static void FillFilesArray(String[] files, List<String> file_names)
        {
            foreach (string file in files)
            {
                string f = file;

                // Cuts from the last dot, then everything up to the last backslash, e.g.
                // "...\Connections\Plant A.woconn" becomes "Plant A".
                int dotIndex = f.LastIndexOf('.');
                f = f.Remove(dotIndex);

                int slashIndex = f.LastIndexOf('\\');
                f = f.Remove(0, slashIndex + 1);
                file_names.Add(f);
            }
        }

        public static string ReadConfigFile(String config_name)
        {
            try
            {
                // When the file is in neither folder, reading the second path throws. A missing
                // second folder gives DirectoryNotFoundException and the hint below, and any other
                // error gives the generic message; both return an empty string.
                if (File.Exists(GetConfigPath() + config_name + ".woconn"))
                    return File.ReadAllText(GetConfigPath() + config_name + ".woconn");
                else
                    return File.ReadAllText(GetWonderareOnlineConfigPath() + config_name + ".woconn");
            }
            catch (DirectoryNotFoundException)
            {
                StDB.Log(LogType.error, "Connection file not found, check if the connection name specified in the Trend Logger exists in Studio Database Gateway (File —> Aveva Insight Connections).");
                return "";
            }
            catch (Exception ex)
            {
                StDB.Log(LogType.error, string.Format("Failed to read AVEVA Insight connection file. (Error: {0})", ex.Message));
                return "";
            }
        }
        #endregion
    }
}
