/*
 * Hosts the gateway's tray window: it parses the command line, uses a per-port named mutex to
 * refuse a second instance on the same port, and starts the TCP listener on a background thread.
 * Log calls from any thread go through the static Log into a locked queue. A 500 ms UI timer
 * drains that queue into a text box that keeps only the newest 32767 characters. A file watcher on
 * StADOSvr.ini switches file tracing on or off as the file changes. Menu handlers flip settings
 * and persist them through StDBSettings, rolling back the check mark if persisting throws.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Timers;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.SqlServer.Server;


using System.Collections;
using Studio.Miscellaneous;
using Studio.ADOServer.DB;
using System.Data.Common;
using CertStoreManager;
using System.Net.Http.Headers;
using System.Net;
using Studio.ADOServer.Miscellaneous;
using System.Security.Cryptography.X509Certificates;

namespace Studio.ADOServer
{
    /// <summary>
    /// Summary description for MainFrm.
    /// </summary>
    internal class MainFrm : System.Windows.Forms.Form
    {
        const int ERROR_ALREADY_EXISTS = 183;
        /// <summary>
        /// Return value of WaitForSingleObject when the wait succeeds; Main compares against it to
        /// decide whether this process owns the port mutex.
        /// </summary>
        const int WAIT_OBJECT_0 = 0x00000000;

        #region DLL Imports
        #region Mutex

        /// <summary>
        /// Creates or opens a named kernel mutex; the name includes the port, so instances on
        /// different ports never block each other.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateMutexW(IntPtr lpMutexAttributes,
        bool bInitialOwner, string lpName);

        [DllImport("kernel32.dll")]
        public static extern bool ReleaseMutex(IntPtr hMutex);
        #endregion

        //--------------------------------------------------------------------
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int CloseHandle(IntPtr hObject);

        /// <summary>
        /// Waits on the mutex handle for up to the given milliseconds; any result other than
        /// WAIT_OBJECT_0 means this process did not gain ownership.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
        #endregion


        /// <summary>
        /// Pending log entries written by DoLog on any thread and drained by MyLogTimer_Tick on the
        /// UI thread. Both sides lock this list itself with Monitor, so it also serves as the lock
        /// object.
        /// </summary>
        ArrayList logMessageList = new ArrayList();
        /// <summary>
        /// Scratch buffer reused on every timer tick to merge the text box contents with the queued
        /// entries before trimming.
        /// </summary>
        StringBuilder msgBuffer = new StringBuilder(65534);

        /// <summary>
        /// Runs StTcpServer.ThreadProc; started in MainFrm_Load and told to finish through
        /// StTcpServer.end when the form closes.
        /// </summary>
        private Thread listenerThread;

        /// <summary>
        /// Overwritten in InitializeComponent from [Options] StartMinimized, default 1, before the
        /// constructor and MainFrm_Load read it.
        /// </summary>
        private bool m_bStartMinimized = true;
        /// <summary>
        /// Minimum level that DoLog keeps. The stored number is converted with Enum.Parse while the
        /// type initializes; any integer parses, also one that names no LogType.
        /// </summary>
        private static Studio.ADOServer.Miscellaneous.LogType m_traceLevel = (Studio.ADOServer.Miscellaneous.LogType)Enum.Parse(typeof(Studio.ADOServer.Miscellaneous.LogType),
                    StDBSettings.GetTraceLevel().ToString());
        private static bool m_bShowDate = StDBSettings.GetDateTime();
        private static bool m_bShowType = StDBSettings.GetMessageType();

        /// <summary>
        /// The single form instance, set first in the constructor so the static Log and StopServer
        /// can reach it. Log calls made before it is set are dropped.
        /// </summary>
        private static MainFrm frm = null;
        /// <summary>
        /// Listening port; a bare numeric command-line argument replaces it, and it also names the
        /// single-instance mutex.
        /// </summary>
        private static int nPort = 3997;
        /// <summary>
        /// Secure-channel flag from settings; an enableTLS: argument can override it. MainFrm_Load
        /// hands it to StTcpServer once, so later menu changes need a restart.
        /// </summary>
        private static bool enableMtls = Studio.ADOServer.DB.StDBSettings.GetTcpIpSecureChannel();
        private static bool enableIntegratedSecurity = Studio.ADOServer.DB.StDBSettings.GetIntegratedSecurity();
        private static bool enableAutoTrust = Studio.ADOServer.DB.StDBSettings.GetAutoTrustCerts();
        /// <summary>
        /// Set only by StopServer so that MainFrm_Closing skips the exit confirmation during a
        /// programmatic shutdown.
        /// </summary>
        private static bool bNoAsk = false;

        private TextBox LogMessages;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon TrayIcon;
        private System.Windows.Forms.ContextMenu File;
        private System.Windows.Forms.MenuItem menuAbout;
        private System.Windows.Forms.MenuItem menuExit;
        private About m_about = null;
        private MenuItem menuItem1;
        private MenuItem menuHide;
        private MenuItem menuExit2;
        private System.Windows.Forms.Timer MyHideTimer;
        private MenuItem menuHide2;
        private MainMenu mainMenu1;
        private MenuItem menuItem2;
        private MenuItem menuAlwaysOnTop;
        private MenuItem menuDivOptions;
        private MenuItem menuLog;
        protected System.Windows.Forms.MenuItem menuShowLog;
        private MenuItem menuItem3;
        private MenuItem menuLogDiv1;
        private MenuItem menuOptions;
        private MenuItem mnuConnections;
        private MenuItem menuLogFile;
        private MenuItem mnuClearLog;
        private MenuItem mnuMonitor;
        private System.Windows.Forms.Timer MyLogTimer;
        private MenuItem menuDataProtection;
        private MenuItem menuCertificateManager;
        protected MenuItem menuTCPIPSecureChannel;
        protected MenuItem menuIntegratedSecurity;
        /// <summary>
        /// Factories whose products report whether server and peer certificates can be trusted and
        /// rejected; the constructor uses them to enable the certificate manager menu.
        /// </summary>
        private readonly CertificateTrustAndRejectFactory m_serverCertManager;
        private readonly CertificateTrustAndRejectFactory m_clientCertManager;

        /// <summary>
        /// Watches StADOSvr.ini for writes. It is created once in StartIniWatcher and disposed in
        /// Dispose or after a failed start.
        /// </summary>
        private FileSystemWatcher m_iniWatcher;
        /// <summary>
        /// Time of the last INI change that was acted on. It starts at MinValue, so the first
        /// change event always passes the debounce check.
        /// </summary>
        private DateTime m_iniLastChangedTime = DateTime.MinValue;
        private const int s_IniChangeDebounceMs = 500;

        //------------------------------------------
        public MainFrm()
        {
            // Set before anything else so that log calls made during construction, or by the
            // listener later, reach this instance.
            frm = this;

            // Keeps file tracing off until ApplyTraceToFileSettings reads the INI in MainFrm_Load.
            StTracer.Enabled = false;

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Chooses between the dark and light tray icon resources depending on the taskbar
            // color, so the icon stays visible.
            System.Resources.ResourceManager rm = new System.Resources.ResourceManager(typeof(MainFrm));
            TrayIcon.Icon = SystemColorHelper.IsSystemTaskbarInDarkColor() ?
                (System.Drawing.Icon)(rm.GetObject("StudioDatabaseDarkIco")) :
                (System.Drawing.Icon)(rm.GetObject("StudioDatabaseIco"));

            // [Monitor] Monitor defaults to 1. A value of 0 hides the whole Monitor menu,
            // including Connections and the log-file toggle.
            int nMonitor = StDBSettings.GetInt("Monitor", "Monitor", 1/*Default*/);
            if (nMonitor == 0) //All rights
            {
                mnuMonitor.Visible = false;
            }

            // Server certificates use ServerTrustAndRejected; peer certificates use the
            // LocalMachine store.
            this.m_serverCertManager = new ServerTrustAndRejected();
            this.m_clientCertManager = new PeerTrustAndRejected(StoreLocation.LocalMachine);
            CertificateTrustAndReject serverCertManager = this.m_serverCertManager.Make();
            CertificateTrustAndReject clientCertManager = this.m_clientCertManager.Make();
            // The menu is enabled only when both managers can trust and reject. MainFrm_Load later
            // hides the item whatever this result is.
            this.menuCertificateManager.Enabled = serverCertManager.CanReject && serverCertManager.CanTrust
                                                  && clientCertManager.CanReject && clientCertManager.CanTrust;

            // m_bStartMinimized was already read from the INI in InitializeComponent. When it is
            // false the designer's minimized, taskbar-hidden state is undone here.
            if (!m_bStartMinimized)
            {
                menuHide.Checked = false;
                WindowState = FormWindowState.Normal;
                ShowInTaskbar = true;
            }
        }

        /// <summary>
        /// Static entry point for logging from any thread; it forwards to the form's instance
        /// queue.
        /// </summary>
        public static void Log(LogType type, long clientID, int connID, string message, string detail)
        {
            // Before the form exists, or after it is cleared, messages are dropped silently rather
            // than raising an error.
            if (frm == null)
                return;

            frm.DoLog(type, clientID, connID, message, detail);
        }

        //-------------------------------------------
        private void DoLog(LogType type, long clientID, int connID, string message, string detail)
        {
            try
            {

                // Taken inside the try, so the finally always releases it, including on the early
                // return for levels below m_traceLevel.
                Monitor.Enter(logMessageList);
                // Relies on LogType being ordered by severity: a value below the configured level
                // is discarded before any formatting work.
                if (type < m_traceLevel)
                    return;

                StringBuilder sbMessage = new StringBuilder("");

                // Builds an optional header such as "[INFO, <yyyy-MM-dd HH:mm:ss.fff>]" followed
                // by CRLF. Each part is present only if its option is on, and the parts are joined
                // with ", ".
                if (m_bShowType)
                {
                    if (sbMessage.Length > 0)
                        sbMessage.Append(", ");

                    switch (type)
                    {
                        case LogType.warning: sbMessage.Append("WARN"); break;
                        case LogType.information: sbMessage.Append("INFO"); break;
                        case LogType.error: sbMessage.Append("ERROR"); break;
                        default: sbMessage.Append("UNKNOWN"); break;
                    }
                }

                if (m_bShowDate)
                {
                    if (sbMessage.Length > 0)
                        sbMessage.Append(", ");

                    DateTime now = DateTime.Now;
                    // Local time with zero-padded fields and milliseconds, so entries sort and
                    // align in the text box.
                    sbMessage.Append(string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}.{6:000}",
                        now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond));
                }

                // Brackets and a line break are added only when at least one header part was
                // written. With both options off, the entry is just the message.
                if (sbMessage.Length > 0)
                {
                    sbMessage.Insert(0, "[");
                    sbMessage.Append("]\r\n");
                }

                if (type < m_traceLevel)
                    return;

                // When the queue already holds more than 1000 entries, the oldest is dropped
                // before the new one is added. The queue therefore never exceeds 1001 entries
                // between timer ticks.
                if (logMessageList.Count > 1000)
                    logMessageList.RemoveAt(0);

                // Each entry ends with a blank line so entries stay visually separated in the text
                // box.
                logMessageList.Add(sbMessage + message + "\r\n\r\n");
            }
            catch
            {
                //Nothing to do here.
                //Perhaps a close on the log form while logging
            }
            finally
            {
                Monitor.Exit(logMessageList);
            }
        }

        //-------------------------------------------
        public static void StopServer()
        {
            // Must be set before Close so MainFrm_Closing returns without showing the Yes/No
            // prompt.
            bNoAsk = true;
            // frm must already be assigned, which holds once the constructor has run.
            frm.Close();
        }

        //-------------------------------------------
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposal errors are caught and ignored, so closing the form never fails because of
            // teardown.
            try
            {
                if (disposing)
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }

                    if (m_iniWatcher != null)
                    {
                        // Event raising is turned off before Dispose so no Changed callback runs
                        // against a form being torn down.
                        m_iniWatcher.EnableRaisingEvents = false;
                        m_iniWatcher.Dispose();
                        m_iniWatcher = null;
                    }
                }

                base.Dispose(disposing);
            }
            catch (Exception e)
            {
                e.GetType();
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        //-------------------------------------------
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainFrm));
            this.LogMessages = new System.Windows.Forms.TextBox();
            this.TrayIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.File = new System.Windows.Forms.ContextMenu();
            this.menuAbout = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuHide = new System.Windows.Forms.MenuItem();
            this.menuExit = new System.Windows.Forms.MenuItem();
            this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuDataProtection = new System.Windows.Forms.MenuItem();
            this.menuCertificateManager = new System.Windows.Forms.MenuItem();
            this.menuTCPIPSecureChannel = new System.Windows.Forms.MenuItem();
            this.menuIntegratedSecurity = new System.Windows.Forms.MenuItem();
            this.menuExit2 = new System.Windows.Forms.MenuItem();
            this.menuLog = new System.Windows.Forms.MenuItem();
            this.menuShowLog = new System.Windows.Forms.MenuItem();
            this.mnuClearLog = new System.Windows.Forms.MenuItem();
            this.menuLogDiv1 = new System.Windows.Forms.MenuItem();
            this.menuOptions = new System.Windows.Forms.MenuItem();
            this.mnuMonitor = new System.Windows.Forms.MenuItem();
            this.mnuConnections = new System.Windows.Forms.MenuItem();
            this.menuLogFile = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuHide2 = new System.Windows.Forms.MenuItem();
            this.menuDivOptions = new System.Windows.Forms.MenuItem();
            this.menuAlwaysOnTop = new System.Windows.Forms.MenuItem();
            this.MyHideTimer = new System.Windows.Forms.Timer(this.components);
            this.MyLogTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            //
            // LogMessages
            //
            this.m_bStartMinimized = StDBSettings.GetInt("Options", "StartMinimized", 1) == 1;

            resources.ApplyResources(this.LogMessages, "LogMessages");
            this.LogMessages.BackColor = System.Drawing.SystemColors.Window;
            this.LogMessages.ForeColor = System.Drawing.SystemColors.ControlText;
            this.LogMessages.Name = "LogMessages";
            this.LogMessages.ReadOnly = true;
            this.LogMessages.TextChanged += new System.EventHandler(this.LogMessages_Change);
            //
            // TrayIcon
            //
            this.TrayIcon.ContextMenu = this.File;
            resources.ApplyResources(this.TrayIcon, "TrayIcon");
            this.TrayIcon.DoubleClick += new System.EventHandler(this.TrayIcon_DoubleClick);
            this.TrayIcon.MouseDown += new System.Windows.Forms.MouseEventHandler(this.TrayIcon_MouseDown);
            //
            // File
            //
            this.File.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuAbout,
            this.menuItem1,
            this.menuHide,
            this.menuExit});
            //
            // menuAbout
            //
            this.menuAbout.DefaultItem = true;
            this.menuAbout.Index = 0;
            resources.ApplyResources(this.menuAbout, "menuAbout");
            this.menuAbout.Click += new System.EventHandler(this.menuAbout_Click);
            //
            // menuItem1
            //
            this.menuItem1.Index = 1;
            resources.ApplyResources(this.menuItem1, "menuItem1");
            //
            // menuHide
            //
            this.menuHide.Checked = true;
            this.menuHide.Index = 2;
            this.menuHide.RadioCheck = true;
            resources.ApplyResources(this.menuHide, "menuHide");
            this.menuHide.Click += new System.EventHandler(this.menuHide_Click);
            //
            // menuExit
            //
            this.menuExit.Index = 3;
            resources.ApplyResources(this.menuExit, "menuExit");
            this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
            //
            // mainMenu1
            //
            this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem2,
            this.menuLog,
            this.mnuMonitor,
            this.menuItem3});
            //
            // menuItem2
            //
            this.menuItem2.Index = 0;
            this.menuItem2.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuDataProtection,
            this.menuCertificateManager,
            this.menuTCPIPSecureChannel,
            this.menuIntegratedSecurity,
            this.menuExit2});
            resources.ApplyResources(this.menuItem2, "menuItem2");
            //
            // menuDataProtection
            //
            this.menuDataProtection.Index = 0;
            resources.ApplyResources(this.menuDataProtection, "menuDataProtection");
            this.menuDataProtection.Click += new System.EventHandler(this.menuDataProtection_Click);
            //
            // menuCertificateManager
            //
            this.menuCertificateManager.Index = 1;
            resources.ApplyResources(this.menuCertificateManager, "menuCertificateManager");
            this.menuCertificateManager.Click += new System.EventHandler(this.menuCertificateManager_Click);
            //
            // menuTCPIPSecureChannel
            //
            this.menuTCPIPSecureChannel.Checked = true;
            this.menuTCPIPSecureChannel.Index = 2;
            resources.ApplyResources(this.menuTCPIPSecureChannel, "menuTCPIPSecureChannel");
            this.menuTCPIPSecureChannel.Click += new System.EventHandler(this.menuTCPIPSecureChannel_Click);
            //
            // menuIntegratedSecurity
            //
            this.menuIntegratedSecurity.Checked = enableIntegratedSecurity;
            this.menuIntegratedSecurity.Index = 3;
            resources.ApplyResources(this.menuIntegratedSecurity, "menuIntegratedSecurity");
            this.menuIntegratedSecurity.Click += new System.EventHandler(this.menuIntegratedSecurity_Click);
            //
            // menuExit2
            //
            this.menuExit2.Index = 4;
            resources.ApplyResources(this.menuExit2, "menuExit2");
            this.menuExit2.Click += new System.EventHandler(this.menuExit2_Click);
            //
            // menuLog
            //
            this.menuLog.Index = 1;
            this.menuLog.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuShowLog,
            this.mnuClearLog,
            this.menuLogDiv1,
            this.menuOptions});
            resources.ApplyResources(this.menuLog, "menuLog");
            this.menuLog.Click += new System.EventHandler(this.menuOptions_Click);
            //
            // menuShowLog
            //
            this.menuShowLog.Index = 0;
            resources.ApplyResources(this.menuShowLog, "menuShowLog");
            this.menuShowLog.Click += new System.EventHandler(this.menuShowLog_Click);
            //
            // mnuClearLog
            //
            this.mnuClearLog.Index = 1;
            resources.ApplyResources(this.mnuClearLog, "mnuClearLog");
            this.mnuClearLog.Click += new System.EventHandler(this.mnuClearLog_Click);
            //
            // menuLogDiv1
            //
            this.menuLogDiv1.Index = 2;
            resources.ApplyResources(this.menuLogDiv1, "menuLogDiv1");
            //
            // menuOptions
            //
            this.menuOptions.Index = 3;
            resources.ApplyResources(this.menuOptions, "menuOptions");
            this.menuOptions.Click += new System.EventHandler(this.menuOptions_Click);
            //
            // mnuMonitor
            //
            this.mnuMonitor.Index = 2;
            this.mnuMonitor.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnuConnections,
            this.menuLogFile});
            resources.ApplyResources(this.mnuMonitor, "mnuMonitor");
            //
            // mnuConnections
            //
            this.mnuConnections.Index = 0;
            resources.ApplyResources(this.mnuConnections, "mnuConnections");
            this.mnuConnections.Click += new System.EventHandler(this.mnuConnections_Click);
            //
            // menuLogFile
            //
            this.menuLogFile.Index = 1;
            resources.ApplyResources(this.menuLogFile, "menuLogFile");
            this.menuLogFile.Click += new System.EventHandler(this.menuLogFile_Click);
            //
            // menuItem3
            //
            this.menuItem3.Index = 3;
            this.menuItem3.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuHide2,
            this.menuDivOptions,
            this.menuAlwaysOnTop});
            resources.ApplyResources(this.menuItem3, "menuItem3");
            //
            // menuHide2
            //
            this.menuHide2.Index = 0;
            resources.ApplyResources(this.menuHide2, "menuHide2");
            this.menuHide2.Click += new System.EventHandler(this.menuHide2_Click);
            //
            // menuDivOptions
            //
            this.menuDivOptions.Index = 1;
            resources.ApplyResources(this.menuDivOptions, "menuDivOptions");
            //
            // menuAlwaysOnTop
            //
            this.menuAlwaysOnTop.Index = 2;
            this.menuAlwaysOnTop.RadioCheck = true;
            resources.ApplyResources(this.menuAlwaysOnTop, "menuAlwaysOnTop");
            this.menuAlwaysOnTop.Click += new System.EventHandler(this.menuAlwaysOnTop_Click);
            //
            // MyHideTimer
            //
            this.MyHideTimer.Interval = 3000;
            this.MyHideTimer.Tick += new System.EventHandler(this.HideTimer);
            //
            // MyLogTimer
            //
            this.MyLogTimer.Enabled = true;
            this.MyLogTimer.Interval = 500;
            this.MyLogTimer.Tick += new System.EventHandler(this.MyLogTimer_Tick);
            //
            // MainFrm
            //
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.LogMessages);
            this.HelpButton = true;
            this.Menu = this.mainMenu1;
            this.Name = "MainFrm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MainFrm_Closing);
            this.Closed += new System.EventHandler(this.MainFrm_Closed);
            this.Load += new System.EventHandler(this.MainFrm_Load);
            this.Resize += new System.EventHandler(this.MainFrm_Resize);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Enables the use of a proxy at the WebRequest level. Configured from ENVIRONMENT.
        /// </summary>
        /// <returns>bool</returns>
        private static bool SetGlobalProxy()
        {
            // Proxy lookup order: proxy_url first, then http_proxy, then https_proxy. The first
            // non-empty value wins.
            string proxyUrl = System.Environment.GetEnvironmentVariable("proxy_url");

            if (String.IsNullOrEmpty(proxyUrl))
            {
                // see if we have a basic system HTTP or HTTPS proxy set 
                proxyUrl = String.IsNullOrEmpty(proxyUrl) ? System.Environment.GetEnvironmentVariable("http_proxy") : proxyUrl;
                proxyUrl = String.IsNullOrEmpty(proxyUrl) ? System.Environment.GetEnvironmentVariable("https_proxy") : proxyUrl;
                if (!String.IsNullOrEmpty(proxyUrl))
                {
                    Logger.Log(LogType.information, 0, 0, "Using proxy from HTTP_PROXY or HTTPS_PROXY environement variable");
                }
            }

            // use the webRequest
            if (!string.IsNullOrEmpty(proxyUrl))
            {
                // Sets the process-wide default proxy for WebRequest-based HTTP calls. The return
                // value reports whether a proxy was applied.
                WebRequest.DefaultWebProxy = new WebProxy(proxyUrl);
                Logger.Log(LogType.information, 0, 0, $"Using Proxy: {proxyUrl}");
                return true;
            }
            return false;

        }



        //--------------------------------------------------------------
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            Application.EnableVisualStyles();
            

            // Whether logging is shown is read from settings before the first log call, so the
            // start message obeys it.
            Logger.Enabled = StDBSettings.GetShowLog();
            Logger.Log(LogType.information, 0, 0, "ADOGateway Start");

            // Runs before the mutex check, so a second instance that is about to exit still sets
            // the proxy and writes its log lines.
            SetGlobalProxy();

            // Arguments are processed left to right. For example, "4000 enableTLS:1 AutoTrust:0"
            // gives port 4000, secure channel on and auto-trust off. If the same kind appears
            // twice, the later one wins.
            for (int i = 0; i < args.Length; i++)
            {
                // An argument without a colon is read as the port. A non-numeric value fails
                // conversion and the port stays at its previous value, 3997 by default.
                if (!args[i].Contains(":"))
                {
                    try
                    {
                        nPort = Convert.ToInt32(args[i]);
                    }
                    catch (Exception)
                    {
                        //Ignore errors;
                    }
                }
                else
                {
                    // Option names match case-insensitively and only as a prefix at position 0.
                    // Only the exact value "1" after the colon means on; any other value means
                    // off.
                    if (args[i].ToLower().IndexOf("enableTLS".ToLower()) == 0)
                    {
                        try
                        {
                            // A missing value after the colon makes Split return one element, and
                            // the indexing exception is swallowed, leaving the flag unchanged.
                            enableMtls = (args[i].Split(':')[1] == "1");
                            // The command-line TLS choice is written back to settings, so it
                            // carries over to later runs that omit the argument.
                            Studio.ADOServer.DB.StDBSettings.TcpIpSecureChannel(1, enableMtls);
                        }
                        catch (Exception)
                        {
                            //Ignore errors;
                        }

                    }
                    else
                    if (args[i].ToLower().IndexOf("AutoTrust".ToLower()) == 0)
                    {
                        try
                        {
                            enableAutoTrust = (args[i].Split(':')[1] == "1");
                            // Auto-trust is handed straight to the certificate manager form's
                            // static import flag and is not persisted here.
                            CertificateManagerMainFrm._autoImport = enableAutoTrust;
                        }
                        catch (Exception)
                        {
                            //Ignore errors;
                        }
                    }
                }
            }
            // Single-instance guard: the mutex name embeds the port, for example "StADOSvr Gateway
            // Mutex 3997".
            IntPtr mutexHandle;
            mutexHandle = new IntPtr(0);

            //  try create mutex
            mutexHandle = CreateMutexW(IntPtr.Zero, true, string.Format("StADOSvr Gateway Mutex {0}", nPort));

            // A zero handle means the mutex could not be created or opened at all, so the process
            // exits without showing any UI.
            if (mutexHandle == IntPtr.Zero)
            {
                //   critical failure
                return;
            }

            //  Method CreateMetux creates a mutex object and copies
            //  mutex handle to caller's address space. It is shared
            //  among the processes, and may be called by the creator
            //  or the other process. In either case, whichever process
            //  calls the function first - actually creates the mutex.
            //  The succeeding calls by other processes simply copy the
            //  mutex handle to their address space.

            //  To avoid the potential problems with the handles which
            //  remain unused, examine them and call CloseHandle API.
            //  This call decrements the object usage count.
            //

            if (WaitForSingleObject(mutexHandle, 1000) != WAIT_OBJECT_0)
            {
               // Another process on the same port still holds the mutex after one second, so this
               // instance exits.
               return;
            }

            // Blocks until the form closes; the mutex stays owned for that whole time.
            Application.Run(new MainFrm());

            // Ownership is released and the handle closed only after the message loop ends, which
            // frees the port name for a new instance.
            ReleaseMutex(mutexHandle);
            CloseHandle(mutexHandle);
        }

        //-------------------------------------------
        private void MainFrm_Load(object sender, System.EventArgs e)
        {
            // Both toggles persist to the INI, so they are disabled when the file cannot be
            // written.
            if (!StDBSettings.CanWriteToINI())
            {
                this.menuTCPIPSecureChannel.Enabled = false;
                this.menuIntegratedSecurity.Enabled = false;
            }

            this.menuCertificateManager.Visible = false;
            // The check mark shows the effective value, including a command-line override, rather
            // than the designer default of checked.
            this.menuTCPIPSecureChannel.Checked = enableMtls;


            // The static server fields must be set before the thread starts, because ThreadProc
            // reads them when it begins.
            StTcpServer.port = nPort;
            StTcpServer.enableMtls = enableMtls;

            // Appends the port to the title, for example "(3997)", to tell instances on different
            // ports apart.
            this.Text = string.Format("{0} ({1})", this.Text, nPort);

            this.listenerThread = new Thread(new ThreadStart(StTcpServer.ThreadProc));
            this.listenerThread.Start();

            if (m_bStartMinimized)
            {
                // The hide timer repeats the hide 100 ms later, after the form's first show
                // completes, so the window does not stay on screen.
                this.Hide();
                MyHideTimer.Enabled = true;
                MyHideTimer.Interval = 100;
            }
            menuShowLog.Enabled = true;
            menuShowLog.Checked = StDBSettings.GetShowLog();

            menuLogFile.Checked = false;
            // Starting the watcher also applies the current file-trace settings once.
            StartIniWatcher();
        }

        //-------------------------------------------
        private void StartIniWatcher()
        {
            try
            {
                // Guards against a second watcher if this is ever called again.
                if (m_iniWatcher != null)
                    return;

                // Watches the INI next to the executing assembly, for last-write changes only.
                string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                m_iniWatcher = new FileSystemWatcher(exePath, "StADOSvr.ini")
                {
                    NotifyFilter = NotifyFilters.LastWrite
                };
                m_iniWatcher.Changed += OnIniFileChanged;
                m_iniWatcher.EnableRaisingEvents = true;

                // Apply initial state once watcher starts, so RTK file logging
                // setting is active without requiring first ini change event.
                ApplyTraceToFileSettings();
            }
            catch (Exception ex)
            {
                // Failure to watch is only logged; the gateway keeps running without live INI
                // reloads.
                Logger.Log(LogType.error, 0, 0, "Failed to start INI watcher: " + ex.Message);
                if (m_iniWatcher != null)
                {
                    m_iniWatcher.EnableRaisingEvents = false;
                    m_iniWatcher.Dispose();
                    m_iniWatcher = null;
                }
            }
        }

        //-------------------------------------------
        private void OnIniFileChanged(object sender, FileSystemEventArgs e)
        {
            // Debounce: one save can raise several Changed events. With events at 0 ms and 120 ms,
            // the second is ignored; an event at 600 ms is applied.
            DateTime now = DateTime.UtcNow;
            if ((now - m_iniLastChangedTime).TotalMilliseconds < s_IniChangeDebounceMs)
                return;
            m_iniLastChangedTime = now;

            // FileSystemWatcher raises events on a pool thread. The settings update touches menu
            // items, so it is posted to the UI thread without waiting.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(ApplyTraceToFileSettings));
                return;
            }

            ApplyTraceToFileSettings();
        }

        //-------------------------------------------
        private void ApplyTraceToFileSettings()
        {
            // File tracing needs [Log] TraceToFile=1 and a non-empty LogFilePath; otherwise
            // tracing is disabled and the tracer is ended.
            bool traceToFile = StDBSettings.GetInt("Log", "TraceToFile", 0) == 1;
            string logFilePath = StDBSettings.GetString("Log", "LogFilePath", "");

            if (traceToFile && !string.IsNullOrEmpty(logFilePath))
            {
                StTracer.SetFileName(logFilePath);
                StTracer.Enabled = true;
                menuLogFile.Checked = true;
            }
            else
            {
                menuLogFile.Checked = false;
                StTracer.Enabled = false;
                StTracer.End();
            }
        }

        //-------------------------------------------
        private void MainFrm_Closed(object sender, System.EventArgs e)
        {
            // Tells the listener thread to finish; the thread is not joined here.
            StTcpServer.end = true;
            TrayIcon.Visible = false;
            // Closes an About window that is still open so it does not outlive the main form.
            if (m_about != null)
            {
                m_about.Close();
            }
        }

        //-------------------------------------------
        private void menuAbout_Click(object sender, System.EventArgs e)
        {
            // One About window is open at a time, and later clicks reactivate it. Once it has been
            // closed (and so disposed), the next click creates a new one.
            if (m_about == null || m_about.IsDisposed)
            {
                m_about = new About();
                m_about.Show();
            }
            m_about.Activate();
        }

        //-------------------------------------------
        private void menuExit_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        //-------------------------------------------
        private void TrayIcon_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        //-------------------------------------------
        private void TrayIcon_DoubleClick(object sender, System.EventArgs e)
        {
            menuHide_Click(sender, e);
        }

        //-------------------------------------------
        private void menuHide_Click(object sender, System.EventArgs e)
        {
            // A checked menuHide means the window is currently hidden. Unchecked hides the window;
            // checked restores it. The mark is then flipped to match.
            if (menuHide.Checked == false)
            {
                this.Hide();
            }
            else
            {
                Show();
                WindowState = FormWindowState.Normal;
                this.BringToFront();
                this.Focus();
                // Setting TopMost on and then off brings the window above other applications
                // without leaving it permanently on top.
                TopMost = true;
                TopMost = false;
            }
            menuHide.Checked = !menuHide.Checked;
        }

        //-------------------------------------------
        private void menuAlwaysOnTop_Click(object sender, System.EventArgs e)
        {
            // The check mark mirrors TopMost: the click inverts both.
            if (menuAlwaysOnTop.Checked)
            {
                TopMost = false;
            }
            else
            {
                TopMost = true;
            }
            menuAlwaysOnTop.Checked = !menuAlwaysOnTop.Checked;
        }

        //-------------------------------------------
        private void menuExit2_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        //-------------------------------------------
        private void MainFrm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (bNoAsk)
                return;

            // The INI next to the executable is read through IniFile.
            string exePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "StADOSvr.ini");

            // [Options] DisableCloseQuestion=1 lets the window close without asking.
            if (Studio.ADOServer.Miscellaneous.IniFile.GetINIInt(exePath, "Options", "DisableCloseQuestion", 0) == 1)
            {
                return;
            }

            DialogResult dr = MessageBox.Show("Are you sure that you want to exit from Studio ADO Gateway?",
                "Confirmation", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
            if (dr == DialogResult.No)
            {
                // Cancelling here keeps the form, and with it the listener, running.
                e.Cancel = true;//cancel the Form closing
            }
        }

        //-------------------------------------------
        private void HideTimer(object sender, EventArgs e)
        {
            // One-shot: the timer turns itself off after hiding the window once.
            this.Hide();
            MyHideTimer.Enabled = false;
        }

        //-------------------------------------------
        private void MainFrm_Resize(object sender, System.EventArgs e)
        {
            Control frmSender = (Control)sender;
            // Keeps the log box inside the client area with fixed margins; for example, an 800x600
            // form gives a 770x520 box.
            LogMessages.Width = frmSender.Width - 30;
            LogMessages.Height = frmSender.Height - 80;

            // Minimizing sends the window to the tray and marks it hidden, so the next tray
            // double-click restores it.
            if (WindowState == FormWindowState.Minimized)
            {
                menuHide.Checked = true;
                this.Hide();
            }
        }

        //-------------------------------------------
        private void menuHide2_Click(object sender, System.EventArgs e)
        {
            this.menuHide_Click(sender, e);
        }

        //-------------------------------------------
        private void LogMessages_Change(object sender, System.EventArgs e)
        {
            try
            {
                // Each text change moves the caret to the end and scrolls, so the newest entries
                // stay in view. Errors are ignored.
                LogMessages.Focus();
                LogMessages.SelectionStart = LogMessages.Text.Length;
                LogMessages.ScrollToCaret();
                LogMessages.SelectionLength = 0;
            }
            catch (Exception ex)
            {
                ex.GetType();
            }
        }

        //-------------------------------------------
        private void menuShowLog_Click(object sender, System.EventArgs e)
        {
            // The new state is applied to Logger immediately, then persisted. The stored value
            // returned by ShowLog decides the final check mark, since any value of 1 or more
            // counts as on.
            bool bNewValue = !(menuShowLog.Checked);
            menuShowLog.Checked = bNewValue;
            Logger.Enabled = menuShowLog.Checked;

            try
            {
                int nValue = Studio.ADOServer.DB.StDBSettings.ShowLog(0, menuShowLog.Checked);
                menuShowLog.Checked = (nValue >= 1);
            }
            catch (Exception ex)
            {
                // If persisting throws, the check mark is restored to its state before the click
                // and the exception is rethrown.
                bool bPreviousValue = !(bNewValue);
                menuShowLog.Checked = bPreviousValue;
                throw ex;
            }
        }

        //-------------------------------------------
        private void menuOptions_Click(object sender, System.EventArgs e)
        {
            // The dialog starts with the current settings. Only OK copies the new values into the
            // static fields, which DoLog reads on its next call.
            StADOConfigLog configLog = new StADOConfigLog();
            configLog.ShowDateTime = m_bShowDate;
            configLog.ShowType = m_bShowType;
            configLog.LogLevel = m_traceLevel;
            DialogResult result = configLog.ShowDialog(this);

            if (result == DialogResult.OK)
            {
                m_bShowDate = configLog.ShowDateTime;
                m_bShowType = configLog.ShowType;
                m_traceLevel = configLog.LogLevel;
            }
        }

        //-------------------------------------------
        private void mnuConnections_Click(object sender, System.EventArgs e)
        {
            StConnections connections = new StConnections();
            DialogResult result = connections.ShowDialog(this);
        }

        //-------------------------------------------
        private void menuLogFile_Click(object sender, System.EventArgs e)
        {
            // Turning file logging on first asks for a file name; turning it off only disables the
            // tracer.
            if (menuLogFile.Checked == false)
            {
                SetLogFilePath();
            }

            menuLogFile.Checked = !menuLogFile.Checked;
            StTracer.Enabled = menuLogFile.Checked;
        }

        //-------------------------------------------
        private void SetLogFilePath()
        {
            SaveFileDialog dlg = new SaveFileDialog();

            dlg.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            // The default name carries the current time in yyyy-MM-dd.HH.mm.ss form, so each
            // capture gets its own file.
            dlg.FileName = string.Format("stAdoGtwLog{0:yyyy-MM-dd.HH.mm.ss}.csv", DateTime.Now);
            dlg.Filter = "Commad Delimited (*.csv)|*.csv|All Files (*.*)|*.*";
            dlg.FilterIndex = 1;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                StTracer.SetFileName(dlg.FileName);
            }
        }

        //-------------------------------------------
        private void mnuClearLog_Click(object sender, System.EventArgs e)
        {
            // Clears only the visible text; entries still queued appear on the next timer tick.
            LogMessages.Text = "";
        }

        private void MyLogTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Same lock as DoLog, so no entry is added while the queue is being drained and
                // cleared.
                Monitor.Enter(logMessageList);

                msgBuffer.Length = 0;
                msgBuffer.Append(LogMessages.Text);

                foreach (String logEntry in logMessageList)
                {
                    msgBuffer.Append(logEntry);
                    // While merging, once the buffer passes 65534 characters its first 32767 are
                    // dropped, which keeps memory bounded during a large burst.
                    if (msgBuffer.Length > 65534)
                    {
                        msgBuffer.Remove(0, 32767);
                    }
                }

                logMessageList.Clear();

                // The final text keeps only the last 32767 characters. For example, 30000 existing
                // plus 5000 new characters gives 35000, so the first 2233 are removed.
                if (msgBuffer.Length > 32767)
                {
                    msgBuffer.Remove(0, (msgBuffer.Length - 32767));
                }
                // Text is replaced on every tick even when nothing was queued, which also raises
                // LogMessages_Change and scrolls to the end.
                LogMessages.Text = msgBuffer.ToString();
            }
            finally
            {
                Monitor.Exit(logMessageList);
            }
        }

        private void menuIoTHub_Click(object sender, EventArgs e)
        {
        }

        private void menuDataProtection_Click(object sender, EventArgs e)
        {
            // Data-protection settings are configured entirely by StudioDataProtection.
            StudioDataProtection dataProtection = new StudioDataProtection();
            dataProtection.Configure();
        }

        private void menuCertificateManager_Click(object sender, EventArgs e)
        {
            var certificateForm = new CertificateManagerMainFrm();
            certificateForm.ShowDialog();
        }

        private void menuIntegratedSecurity_Click(object sender, EventArgs e)
        {
            // Same pattern as the show-log toggle: flip, persist, adopt the stored value, and on
            // an exception restore and rethrow.
            bool bNewValue = !(menuIntegratedSecurity.Checked);
            menuIntegratedSecurity.Checked = bNewValue;
            try
            {
                int nValue = Studio.ADOServer.DB.StDBSettings.IntegratedSecurity(0, menuIntegratedSecurity.Checked);
                menuIntegratedSecurity.Checked = (nValue >= 1);
            }
            catch (Exception ex)
            {
                bool bPreviousValue = !(bNewValue);
                menuIntegratedSecurity.Checked = bPreviousValue;
                throw ex;
            }
        }

        //--------------------------------------------
        private void menuTCPIPSecureChannel_Click(object sender, EventArgs e)
        {
            // The listener read the flag at startup, so the user is told a restart is needed.
            // Cancel leaves the setting untouched.
            var dialogResult = MessageBox.Show("You must restart the Studio Database Gateway for the changes to take effect."
                , "Studio Database Gateway"
                , MessageBoxButtons.OKCancel, MessageBoxIcon.Information);

            if (dialogResult != DialogResult.OK)
                return;

            bool bNewValue = !(menuTCPIPSecureChannel.Checked);
            menuTCPIPSecureChannel.Checked = bNewValue;
            try
            {
                // Only the persisted setting changes; StTcpServer.enableMtls keeps its startup
                // value until the next run.
                int nValue = Studio.ADOServer.DB.StDBSettings.TcpIpSecureChannel(0, menuTCPIPSecureChannel.Checked);
                menuTCPIPSecureChannel.Checked = (nValue >= 1);
            }
            catch (Exception ex)
            {
                bool bPreviousValue = !(bNewValue);
                menuTCPIPSecureChannel.Checked = bPreviousValue;
                throw ex;
            }
        }

        //-------------------------------------------
        protected override void WndProc(ref Message m)
        {
            const int WM_NCDESTROY = 0x0082;
            // WM_NCDESTROY is the last message a window receives as it is destroyed. Routing it
            // through StopServer closes the form without the confirmation prompt.
            if (m.Msg == WM_NCDESTROY)
            {
                StopServer();
            }
            base.WndProc(ref m);
        }
    }
}
