using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Studio.ADOServer.ADO;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
    public class StudioDataProtection
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW([MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

        [DllImport("StudioDataProtection.dll", CharSet = CharSet.Unicode)] //Dynamic loading will be required for multiple architecture support.
        private static extern bool DPInitialize(int wndParent, string appUUID, string appPath, bool showDialog);

        [DllImport("StudioDataProtection.dll", CharSet = CharSet.Unicode)]
        private static extern bool DPConfigure(IntPtr wndParent, bool bIsCallingFromStartup, bool bSetEnabled);

        [DllImport("StudioDataProtection.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DPUnprotect(string encrypted, StringBuilder decrypted, int max);

        [DllImport("StudioDataProtection.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DPDeobfuscate(string encrypted, StringBuilder decrypted, int max);

        [DllImport("StudioDataProtection.dll", CharSet = CharSet.Unicode)]
        private static extern bool DPIsEnabled();

        /// <summary>
        /// Init runs when _RequiresInit is set and _Initialized is clear, or when it is forced for
        /// configuration; the property setters below reset both flags.
        /// </summary>
        private static bool _RequiresInit = true;
        private static bool _Initialized = false;
        private static readonly object mutex = new object();
        private static string _AppPath;
        internal static string AppPath
        {
            get { return _AppPath; }
            set
            {
                lock (mutex)
                {
                    // Assigning a different value re-arms initialization; assigning the same value
                    // changes nothing.
                    if (value != _AppPath) { _RequiresInit = true; _Initialized = false; }
                    _AppPath = value;
                }
            }
        }
        private static string _AppUUID;
        internal static string AppUUID
        {
            get { return _AppUUID; }
            set
            {
                lock (mutex)
                {
                    if (value != _AppUUID) { _RequiresInit = true; _Initialized = false; }
                    _AppUUID = value;
                }
            }
        }

        /// <summary>
        /// Sets a non-standard dll path for the core library
        /// </summary>
        /// <param name="dllPath"></param>
        public static void SetCustomPath(string dllPath)
        {
            if(!String.IsNullOrEmpty(dllPath))
                LoadLibraryW(dllPath);
        }

        public StudioDataProtection()
        {
        }

        /// <summary>
        /// Returns the decoded text when it equals the literal Data Protection, and otherwise runs
        /// the full Decrypt on the original input; if decoding fails, sRet keeps the raw input and
        /// Decrypt is used.
        /// </summary>
        public string SetDataProtection(string encryptedValidation)
        {
            string sRet = encryptedValidation;
            // Capacity is the input length plus 32 and the native call may use up to the input
            // length plus 31; the sentinel is appended first so an untouched buffer can be
            // recognized.
            StringBuilder output = new StringBuilder(encryptedValidation.Length + 32);
            output.Append("Error to remove obfuscation");

            DPDeobfuscate(encryptedValidation, output, encryptedValidation.Length + 31);
            string deobfuscated = output.ToString();
            if (deobfuscated.CompareTo("Error to remove obfuscation") != 0) sRet = deobfuscated;

            if (sRet == "Data Protection") return sRet;
            else return Decrypt(encryptedValidation);
        }

        /// <summary>
        /// True only when the first decoding step succeeds and yields something other than the
        /// literal Data Protection; a failed step returns false.
        /// </summary>
        public static bool WasProtectedBySender(string encryptedValidation)
        {
            StringBuilder output = new StringBuilder(encryptedValidation.Length + 32);
            output.Append("Error to remove obfuscation");

            DPDeobfuscate(encryptedValidation, output, encryptedValidation.Length + 31);
            string deobfuscated = output.ToString();
            if (deobfuscated.CompareTo("Error to remove obfuscation") == 0) return false;

            return deobfuscated != "Data Protection";
        }

        public string Decrypt(string encrypted)
        {
            bool succeeded;
            return Decrypt(encrypted, out succeeded);
        }

        public string Decrypt(string encrypted, out bool succeeded)
        {
            return Decrypt(encrypted, true, out succeeded);
        }

        public string Decrypt(string encrypted, bool senderHasDataProtection, out bool succeeded)
        {
            // The whole two-step decode runs under mutex, so two Decrypt calls never interleave
            // their native calls or their Init.
            lock (mutex)
            {
                string s = encrypted;
                succeeded = true;
                // 0. De-obfuscate
                StringBuilder output = new StringBuilder(encrypted.Length + 32);
                output.Append("Error to remove obfuscation");

                DPDeobfuscate(encrypted, output, encrypted.Length + 31);
                s = output.ToString();
                // A failure of the first step is logged and reported through succeeded; the input
                // then goes on as it came.
                if (s.CompareTo("Error to remove obfuscation") == 0)
                {
                    succeeded = false;
                    s = encrypted;
                    StDB.Log(LogType.error, "Error to remove obfuscation");
                }
                if (!senderHasDataProtection)
                {
                    // No deobfucation, doesn't look to be really necessary, this last method is for the moment not used anywere, and should have never include decompression.
                    return s;
                }

                // 1. UnProtect
                Init(false);
                // When protection is disabled, the output of the first step is the result.
                if (DPIsEnabled() == true)
                {
                    output = new StringBuilder(s.Length + 32);
                    output.Append("Error to remove encryption");

                    DPUnprotect(s, output, s.Length + 31);

                    string unprotected = output.ToString();
                    // Failure means either the sentinel is still untouched or non-empty input
                    // produced an empty result; in that case the original encrypted string, not
                    // the first step's output, is returned.
                    if (unprotected.CompareTo("Error to remove encryption") == 0 || (unprotected.Length == 0 && s.Length > 0))
                    {
                        succeeded = false;
                        unprotected = encrypted;
                        StDB.Log(LogType.error, "Error to unprotect data");
                    }

                    s = unprotected;
                }
                return s;
            }
        }

        public string DecryptField(string encrypted)
        {
            return DecryptField(encrypted, true);
        }

        /// <summary>
        /// Gives the same result as Decrypt and, when either step failed, also logs a hint about
        /// mismatched passwords.
        /// </summary>
        public string DecryptField(string encrypted, bool senderHasDataProtection)
        {
            string sRet;

            bool succeeded;
            sRet = Decrypt(encrypted, senderHasDataProtection, out succeeded);
            if (!succeeded)
            {
                string message = "Failed to decrypt. " +
                     "Please check if the password in the Studio menu (Project->Options->Data Protection) matches with the Studio Database Gateway (File->Data Protection).";
                StDB.Log(LogType.error, message);
            }
            return sRet;
        }

        public bool HasDataProtection()
        {
            lock (mutex)
            {
                Init(false);
                return DPIsEnabled();
            }
        }

        public bool Configure()
        {
            lock (mutex)
            {
                Init(true);
                StringBuilder readBuffer = new StringBuilder(256);
                // The first open form's window is passed as parent, so at least one form must be
                // open; Init(true) forces initialization to run again before the dialog.
                return DPConfigure(Application.OpenForms[0].Handle, false, false);
            }
        }

        /// <summary>
        /// Every caller holds mutex while calling Init, so the flags and the native initialization
        /// are never updated from two threads at once.
        /// </summary>
        private void Init(bool config)
        {
            if (config || (_RequiresInit && !_Initialized))
            {
                // LoadLibraryW looks in the AppPath first, so no need to call it if not needed.
                // For some reason the path may not be set to the exe location when running in
                // the testing model, so we allow the dll to be loaded from the exe path anyway.
                string dpPath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)), "StudioDataProtection.dll");
                // The directory taken is the parent of the trimmed base directory; for example, a
                // base directory of App\bin\ gives App\StudioDataProtection.dll.
                if (File.Exists(dpPath))
                {
                    SetCustomPath(dpPath);
                }

                // for service communication with the agent, an app UUID is taken from the database gateway path.
                //the path is only read at app startup later until restarted, so we take the other key input value our port number
                string id_uniq = string.Format("StudioDatabaseGateway_{0}", StTcpServer.port);
                _Initialized = true; // No matter what DPInitialize returns, simply store that we init'd so we don't try over and over
                // With port 5000 the identifier is StudioDatabaseGateway_5000, so StTcpServer.port
                // must be set before the first Init or the identifier ends in 0; if AppPath is
                // unset or initialization with it fails, initialization is repeated with a Studio
                // ADO Gateway folder under the roaming application data directory, which is
                // created if it is missing.
                if (AppPath == null || !DPInitialize(0, id_uniq, AppPath, false))
                {
                    // use app data directory instead
                    string sAppDataDir = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Studio ADO Gateway");
                    if (!Directory.Exists(sAppDataDir))
                    {
                        Directory.CreateDirectory(sAppDataDir);
                    }
                    DPInitialize(0, id_uniq, sAppDataDir, false);
                }

                if (DPIsEnabled())
                {
                    // only lose the Init status when data protection is correctly loaded
                    // if it isn't, it should try increasingly to re-init again, awaiting for the file to be created
                    _RequiresInit = false;
                }
            }
        }
    }
}
