/*
 * Runs the gateway's main window and process entry point. Main reads the port from the first
 * argument and holds a named mutex for that port, so only one instance can serve it. It then runs
 * the form, whose Load starts the TCP listener thread and hides the window to the tray. Log calls
 * from any thread go through the static Log into a locked list, and a 500 ms timer moves that list
 * into the text box, keeping only the newest 32767 characters. The static fields frm, nPort and
 * the trace settings connect the static entry points to the single form instance.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.Text;
using aahClientManaged;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
	internal class MainFrm : System.Windows.Forms.Form
	{
		/// <summary>
		/// DoLog drops any message whose LogType value is below this level. Only the log options
		/// dialog changes it.
		/// </summary>
		static Miscellaneous.LogType m_traceLevel = LogType.error;
		static bool m_bShowDate = false;
		static bool m_bShowType = true;

		/// <summary>
		/// frm is set before anything else so that Log calls start reaching this instance. File
		/// tracing stays off until the user turns it on from the menu.
		/// </summary>
		public MainFrm()
		{
			frm = this;
			StTracer.Enabled = false;
            
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// A Monitor setting of 0 hides the monitor menu. A missing setting defaults to 1,
			// which leaves the menu visible.
			int nShow = DB.StDBSettings.GetInt("Monitor", "Monitor", 1);
			if (nShow == 0)
				mnuMonitor.Visible = false;
		}

		#region Log Manager

		/// <summary>
		/// Holds messages that DoLog queues from any thread until MyLogTimer_Tick drains them on
		/// the UI thread. The list is also the lock object that both methods share.
		/// </summary>
		private System.Collections.ArrayList logMessageList = new System.Collections.ArrayList();
		/// <summary>
		/// Reused on every timer tick so that a large buffer isn't allocated each time.
		/// </summary>
		private StringBuilder msgBuffer = new StringBuilder(65534);
		/// <summary>
		/// Static entry point for logging. Calls made before the constructor sets frm are dropped
		/// without notice. clientID, connID and detail don't appear in the formatted entry.
		/// </summary>
		public static void Log(LogType type, long clientID,	int connID, string message, string detail)
		{
			if (frm == null)
				return;
			frm.DoLog(type, clientID, connID, message, detail);
		}

		private void DoLog(LogType type, long clientID,	int connID, string message, string detail)
		{
			try
			{
                // The lock is taken inside try, so the early return below still passes through
                // finally and releases it.
                Monitor.Enter(logMessageList);
                bool bShow = (Int32)type >= (int)m_traceLevel;
                if (!bShow) return;

                // With both flags on, an error entry starts with a header line such as "[ERROR,
                // yyyy-MM-dd HH:mm:ss.fff]" followed by CRLF.
                StringBuilder headerbuffer = new StringBuilder("");
                if (m_bShowType)
                {
                    if (headerbuffer.Length > 0) headerbuffer.Append(", ");
                    switch (type)
                    {
                        case LogType.warning: headerbuffer.Append("WARN");
                            break;
                        case LogType.information: headerbuffer.Append("INFO");
                            break;
                        case LogType.error: headerbuffer.Append("ERROR");
                            break;
                        default: headerbuffer.Append("UNKNOWN");
                            break;
                    }

                }
				if (m_bShowDate)
				{
                    if( headerbuffer.Length > 0 ) headerbuffer.Append(", ");
                    DateTime dtTime = DateTime.Now ;
					headerbuffer.Append(string.Format( "{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}.{6:000}", dtTime.Year,
						dtTime.Month, dtTime.Day, dtTime.Hour, dtTime.Minute, dtTime.Second, dtTime.Millisecond));
				}
                // When both the type and the date are turned off, no brackets are added and the
                // message stands alone.
                if( headerbuffer.Length > 0 )
                {
                    headerbuffer.Insert(0, "[");
                    headerbuffer.Append("]\r\n");
                }

                if (bShow)
                {
                    // Once the list exceeds 1000 entries the oldest is removed first. If the timer
                    // falls behind, older messages are lost and the list stays at 1001 entries at
                    // most.
                    if (logMessageList.Count > 1000)
                        logMessageList.RemoveAt(0);
                    logMessageList.Add(headerbuffer + message + "\r\n\r\n");
                }
			}
			catch{ }
            finally
            {
                Monitor.Exit(logMessageList);
            }
		}

		/// <summary>
		/// Sets bNoAsk so that MainFrm_Closing closes without asking for confirmation. This
		/// requires the form to exist already.
		/// </summary>
		public static void StopServer()
		{
			bNoAsk = true;
			frm.Close();
		}
		#endregion


		[DllImport("kernel32.dll", EntryPoint="CreateMutexW", SetLastError=true,CharSet=CharSet.Unicode, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)] 
		private static extern IntPtr CreateMutexW(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName); 

		[DllImport("kernel32.dll")]
		public static extern bool ReleaseMutex(IntPtr hMutex);

		[DllImport("kernel32.dll", SetLastError=true,ExactSpelling=true,CharSet=CharSet.Auto)]
		internal static extern int CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll", SetLastError=true,ExactSpelling=true,CharSet=CharSet.Auto)] 
		internal static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds); 

		const int ERROR_ALREADY_EXISTS = 183;
		/// <summary>
		/// The value WaitForSingleObject returns when it acquires the mutex.
		/// </summary>
		const int WAIT_OBJECT_0		   = 0x00000000; 

		/// <summary>
		/// Runs StTcpServer.ThreadProc. Shutdown is signalled through StTcpServer.end and doesn't
		/// go through this field.
		/// </summary>
		private Thread listenerThread ;

		private System.Windows.Forms.TextBox LogMessages;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.NotifyIcon TrayIcon;
		private System.Windows.Forms.ContextMenu File;
		private System.Windows.Forms.MenuItem menuAbout;
		private System.Windows.Forms.MenuItem menuExit;
		private About m_about=null;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuHide;
		private System.Windows.Forms.MenuItem menuExit2;
		private System.Windows.Forms.Timer MyHideTimer;
		private System.Windows.Forms.MenuItem menuHide2;
		private System.Windows.Forms.MainMenu mainMenu1;

		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuAlwaysOnTop;
		private System.Windows.Forms.MenuItem menuDivOptions;
		private System.Windows.Forms.MenuItem menuLog;
		protected System.Windows.Forms.MenuItem menuShowLog;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuLogDiv1;
		private System.Windows.Forms.MenuItem menuOptions;
		private System.Windows.Forms.MenuItem mnuConnections;
		private System.Windows.Forms.MenuItem menuLogFile;
		private System.Windows.Forms.MenuItem mnuClearLog;
		private System.Windows.Forms.MenuItem mnuMonitor;
		private System.Windows.Forms.Timer MyLogTimer;
        private System.Windows.Forms.MenuItem menuDataProtection;
        private System.Windows.Forms.MenuItem menuGalletoOnlineConnections;
	
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            try
            {
                if (disposing)
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
            catch (Exception e)
            {
            }
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainFrm));
			this.LogMessages = new System.Windows.Forms.TextBox();
			this.TrayIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.File = new System.Windows.Forms.ContextMenu();
			this.menuAbout = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuHide = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuExit2 = new System.Windows.Forms.MenuItem();
			this.menuLog = new System.Windows.Forms.MenuItem();
			this.menuShowLog = new System.Windows.Forms.MenuItem();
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
			this.mnuClearLog = new System.Windows.Forms.MenuItem();
			this.MyLogTimer = new System.Windows.Forms.Timer(this.components);
            this.menuDataProtection = new System.Windows.Forms.MenuItem();
            this.menuGalletoOnlineConnections = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
			// 
			// LogMessages
			// 
			this.LogMessages.AccessibleDescription = ((string)(resources.GetObject("LogMessages.AccessibleDescription")));
			this.LogMessages.AccessibleName = ((string)(resources.GetObject("LogMessages.AccessibleName")));
			this.LogMessages.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("LogMessages.Anchor")));
			this.LogMessages.AutoSize = ((bool)(resources.GetObject("LogMessages.AutoSize")));
			this.LogMessages.BackColor = System.Drawing.SystemColors.Window;
			this.LogMessages.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("LogMessages.BackgroundImage")));
			this.LogMessages.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("LogMessages.Dock")));
			this.LogMessages.Enabled = ((bool)(resources.GetObject("LogMessages.Enabled")));
			this.LogMessages.Font = ((System.Drawing.Font)(resources.GetObject("LogMessages.Font")));
			this.LogMessages.ForeColor = System.Drawing.SystemColors.ControlText;
			this.LogMessages.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("LogMessages.ImeMode")));
			this.LogMessages.Location = ((System.Drawing.Point)(resources.GetObject("LogMessages.Location")));
			this.LogMessages.MaxLength = ((int)(resources.GetObject("LogMessages.MaxLength")));
			this.LogMessages.Multiline = ((bool)(resources.GetObject("LogMessages.Multiline")));
			this.LogMessages.Name = "LogMessages";
			this.LogMessages.PasswordChar = ((char)(resources.GetObject("LogMessages.PasswordChar")));
			this.LogMessages.ReadOnly = true;
			this.LogMessages.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("LogMessages.RightToLeft")));
			this.LogMessages.ScrollBars = ((System.Windows.Forms.ScrollBars)(resources.GetObject("LogMessages.ScrollBars")));
			this.LogMessages.Size = ((System.Drawing.Size)(resources.GetObject("LogMessages.Size")));
			this.LogMessages.TabIndex = ((int)(resources.GetObject("LogMessages.TabIndex")));
			this.LogMessages.Text = resources.GetString("LogMessages.Text");
			this.LogMessages.TextAlign = ((System.Windows.Forms.HorizontalAlignment)(resources.GetObject("LogMessages.TextAlign")));
			this.LogMessages.Visible = ((bool)(resources.GetObject("LogMessages.Visible")));
			this.LogMessages.WordWrap = ((bool)(resources.GetObject("LogMessages.WordWrap")));
			this.LogMessages.TextChanged += new System.EventHandler(this.LogMessages_Change);
			// 
			// TrayIcon
			// 
			this.TrayIcon.ContextMenu = this.File;
			this.TrayIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("TrayIcon.Icon")));
			this.TrayIcon.Text = resources.GetString("TrayIcon.Text");
			this.TrayIcon.Visible = ((bool)(resources.GetObject("TrayIcon.Visible")));
			this.TrayIcon.MouseDown += new System.Windows.Forms.MouseEventHandler(this.TrayIcon_MouseDown);
			this.TrayIcon.DoubleClick += new System.EventHandler(this.TrayIcon_DoubleClick);
			// 
			// File
			// 
			this.File.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				 this.menuAbout,
																				 this.menuItem1,
																				 this.menuHide,
																				 this.menuExit});
			this.File.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("File.RightToLeft")));
			// 
			// menuAbout
			// 
			this.menuAbout.DefaultItem = true;
			this.menuAbout.Enabled = ((bool)(resources.GetObject("menuAbout.Enabled")));
			this.menuAbout.Index = 0;
			this.menuAbout.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuAbout.Shortcut")));
			this.menuAbout.ShowShortcut = ((bool)(resources.GetObject("menuAbout.ShowShortcut")));
			this.menuAbout.Text = resources.GetString("menuAbout.Text");
			this.menuAbout.Visible = ((bool)(resources.GetObject("menuAbout.Visible")));
			this.menuAbout.Click += new System.EventHandler(this.menuAbout_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Enabled = ((bool)(resources.GetObject("menuItem1.Enabled")));
			this.menuItem1.Index = 1;
			this.menuItem1.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuItem1.Shortcut")));
			this.menuItem1.ShowShortcut = ((bool)(resources.GetObject("menuItem1.ShowShortcut")));
			this.menuItem1.Text = resources.GetString("menuItem1.Text");
			this.menuItem1.Visible = ((bool)(resources.GetObject("menuItem1.Visible")));
			// 
			// menuHide
			// 
			this.menuHide.Checked = true;
			this.menuHide.Enabled = ((bool)(resources.GetObject("menuHide.Enabled")));
			this.menuHide.Index = 2;
			this.menuHide.RadioCheck = true;
			this.menuHide.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuHide.Shortcut")));
			this.menuHide.ShowShortcut = ((bool)(resources.GetObject("menuHide.ShowShortcut")));
			this.menuHide.Text = resources.GetString("menuHide.Text");
			this.menuHide.Visible = ((bool)(resources.GetObject("menuHide.Visible")));
			this.menuHide.Click += new System.EventHandler(this.menuHide_Click);
			// 
			// menuExit
			// 
			this.menuExit.Enabled = ((bool)(resources.GetObject("menuExit.Enabled")));
			this.menuExit.Index = 3;
			this.menuExit.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuExit.Shortcut")));
			this.menuExit.ShowShortcut = ((bool)(resources.GetObject("menuExit.ShowShortcut")));
			this.menuExit.Text = resources.GetString("menuExit.Text");
			this.menuExit.Visible = ((bool)(resources.GetObject("menuExit.Visible")));
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem2,
																					  this.menuLog,
																					  this.mnuMonitor,
																					  this.menuItem3});
			this.mainMenu1.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("mainMenu1.RightToLeft")));
			// 
			// menuItem2
			// 
			this.menuItem2.Enabled = ((bool)(resources.GetObject("menuItem2.Enabled")));
            this.menuItem2.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                      this.menuDataProtection,
                                                                                      this.menuGalletoOnlineConnections,
                                                                                      this.menuExit2});
            this.menuDataProtection.DefaultItem = false;
            this.menuDataProtection.Enabled = true;
            this.menuDataProtection.Index = 0;
            this.menuDataProtection.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuDataProtection.Shortcut")));
            this.menuDataProtection.ShowShortcut = true;
            this.menuDataProtection.Text = "Data Protection";
            this.menuDataProtection.Visible = true;
            this.menuDataProtection.Click += new System.EventHandler(ChangePassword);
            // 
            // menuGalletoOnlineConnections
            // 
            this.menuGalletoOnlineConnections.DefaultItem = false;
            this.menuGalletoOnlineConnections.Enabled = true;
            this.menuGalletoOnlineConnections.Index = 1;
            this.menuGalletoOnlineConnections.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuGalletoOnlineConnections.Shortcut")));
            this.menuGalletoOnlineConnections.ShowShortcut = true;
            this.menuGalletoOnlineConnections.Text = "MELNOVO Insight Connections...";
            this.menuGalletoOnlineConnections.Visible = true;
            this.menuGalletoOnlineConnections.Click += new System.EventHandler(this.ManageGalletoOnlineConnections);
			this.menuItem2.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuItem2.Shortcut")));
			this.menuItem2.ShowShortcut = ((bool)(resources.GetObject("menuItem2.ShowShortcut")));
			this.menuItem2.Index = 1;
			this.menuItem2.Text = resources.GetString("menuItem2.Text");
			this.menuItem2.Visible = ((bool)(resources.GetObject("menuItem2.Visible")));
			// 
			// menuExit2
			// 
			this.menuExit2.Enabled = ((bool)(resources.GetObject("menuExit2.Enabled")));
			this.menuExit2.Index = 2;
			this.menuExit2.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuExit2.Shortcut")));
			this.menuExit2.ShowShortcut = ((bool)(resources.GetObject("menuExit2.ShowShortcut")));
			this.menuExit2.Text = resources.GetString("menuExit2.Text");
			this.menuExit2.Visible = ((bool)(resources.GetObject("menuExit2.Visible")));
			this.menuExit2.Click += new System.EventHandler(this.menuExit2_Click);
			// 
			// menuLog
			// 
			this.menuLog.Enabled = ((bool)(resources.GetObject("menuLog.Enabled")));
			this.menuLog.Index = 1;
			this.menuLog.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.menuShowLog,
																					this.mnuClearLog,
																					this.menuLogDiv1,
																					this.menuOptions});
			this.menuLog.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuLog.Shortcut")));
			this.menuLog.ShowShortcut = ((bool)(resources.GetObject("menuLog.ShowShortcut")));
			this.menuLog.Text = resources.GetString("menuLog.Text");
			this.menuLog.Visible = ((bool)(resources.GetObject("menuLog.Visible")));
			this.menuLog.Click += new System.EventHandler(this.menuOptions_Click);
			// 
			// menuShowLog
			// 
			this.menuShowLog.Enabled = ((bool)(resources.GetObject("menuShowLog.Enabled")));
			this.menuShowLog.Index = 0;
			this.menuShowLog.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuShowLog.Shortcut")));
			this.menuShowLog.ShowShortcut = ((bool)(resources.GetObject("menuShowLog.ShowShortcut")));
			this.menuShowLog.Text = resources.GetString("menuShowLog.Text");
			this.menuShowLog.Visible = ((bool)(resources.GetObject("menuShowLog.Visible")));
			this.menuShowLog.Click += new System.EventHandler(this.menuShowLog_Click);
			// 
			// menuLogDiv1
			// 
			this.menuLogDiv1.Enabled = ((bool)(resources.GetObject("menuLogDiv1.Enabled")));
			this.menuLogDiv1.Index = 2;
			this.menuLogDiv1.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuLogDiv1.Shortcut")));
			this.menuLogDiv1.ShowShortcut = ((bool)(resources.GetObject("menuLogDiv1.ShowShortcut")));
			this.menuLogDiv1.Text = resources.GetString("menuLogDiv1.Text");
			this.menuLogDiv1.Visible = ((bool)(resources.GetObject("menuLogDiv1.Visible")));
			// 
			// menuOptions
			// 
			this.menuOptions.Enabled = ((bool)(resources.GetObject("menuOptions.Enabled")));
			this.menuOptions.Index = 3;
			this.menuOptions.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuOptions.Shortcut")));
			this.menuOptions.ShowShortcut = ((bool)(resources.GetObject("menuOptions.ShowShortcut")));
			this.menuOptions.Text = resources.GetString("menuOptions.Text");
			this.menuOptions.Visible = ((bool)(resources.GetObject("menuOptions.Visible")));
			this.menuOptions.Click += new System.EventHandler(this.menuOptions_Click);
			// 
			// mnuMonitor
			// 
			this.mnuMonitor.Enabled = ((bool)(resources.GetObject("mnuMonitor.Enabled")));
			this.mnuMonitor.Index = 2;
			this.mnuMonitor.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.mnuConnections,
																					   this.menuLogFile});
			this.mnuMonitor.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("mnuMonitor.Shortcut")));
			this.mnuMonitor.ShowShortcut = ((bool)(resources.GetObject("mnuMonitor.ShowShortcut")));
			this.mnuMonitor.Text = resources.GetString("mnuMonitor.Text");
			this.mnuMonitor.Visible = ((bool)(resources.GetObject("mnuMonitor.Visible")));
			// 
			// mnuConnections
			// 
			this.mnuConnections.Enabled = ((bool)(resources.GetObject("mnuConnections.Enabled")));
			this.mnuConnections.Index = 0;
			this.mnuConnections.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("mnuConnections.Shortcut")));
			this.mnuConnections.ShowShortcut = ((bool)(resources.GetObject("mnuConnections.ShowShortcut")));
			this.mnuConnections.Text = resources.GetString("mnuConnections.Text");
			this.mnuConnections.Visible = ((bool)(resources.GetObject("mnuConnections.Visible")));
			this.mnuConnections.Click += new System.EventHandler(this.mnuConnections_Click);
			// 
			// menuLogFile
			// 
			this.menuLogFile.Enabled = ((bool)(resources.GetObject("menuLogFile.Enabled")));
			this.menuLogFile.Index = 1;
			this.menuLogFile.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuLogFile.Shortcut")));
			this.menuLogFile.ShowShortcut = ((bool)(resources.GetObject("menuLogFile.ShowShortcut")));
			this.menuLogFile.Text = resources.GetString("menuLogFile.Text");
			this.menuLogFile.Visible = ((bool)(resources.GetObject("menuLogFile.Visible")));
			this.menuLogFile.Click += new System.EventHandler(this.menuLogFile_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Enabled = ((bool)(resources.GetObject("menuItem3.Enabled")));
			this.menuItem3.Index = 3;
			this.menuItem3.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuHide2,
																					  this.menuDivOptions,
																					  this.menuAlwaysOnTop});
			this.menuItem3.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuItem3.Shortcut")));
			this.menuItem3.ShowShortcut = ((bool)(resources.GetObject("menuItem3.ShowShortcut")));
			this.menuItem3.Text = resources.GetString("menuItem3.Text");
			this.menuItem3.Visible = ((bool)(resources.GetObject("menuItem3.Visible")));
			// 
			// menuHide2
			// 
			this.menuHide2.Enabled = ((bool)(resources.GetObject("menuHide2.Enabled")));
			this.menuHide2.Index = 0;
			this.menuHide2.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuHide2.Shortcut")));
			this.menuHide2.ShowShortcut = ((bool)(resources.GetObject("menuHide2.ShowShortcut")));
			this.menuHide2.Text = resources.GetString("menuHide2.Text");
			this.menuHide2.Visible = ((bool)(resources.GetObject("menuHide2.Visible")));
			this.menuHide2.Click += new System.EventHandler(this.menuHide2_Click);
			// 
			// menuDivOptions
			// 
			this.menuDivOptions.Enabled = ((bool)(resources.GetObject("menuDivOptions.Enabled")));
			this.menuDivOptions.Index = 1;
			this.menuDivOptions.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuDivOptions.Shortcut")));
			this.menuDivOptions.ShowShortcut = ((bool)(resources.GetObject("menuDivOptions.ShowShortcut")));
			this.menuDivOptions.Text = resources.GetString("menuDivOptions.Text");
			this.menuDivOptions.Visible = ((bool)(resources.GetObject("menuDivOptions.Visible")));
			// 
			// menuAlwaysOnTop
			// 
			this.menuAlwaysOnTop.Enabled = ((bool)(resources.GetObject("menuAlwaysOnTop.Enabled")));
			this.menuAlwaysOnTop.Index = 2;
			this.menuAlwaysOnTop.RadioCheck = true;
			this.menuAlwaysOnTop.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("menuAlwaysOnTop.Shortcut")));
			this.menuAlwaysOnTop.ShowShortcut = ((bool)(resources.GetObject("menuAlwaysOnTop.ShowShortcut")));
			this.menuAlwaysOnTop.Text = resources.GetString("menuAlwaysOnTop.Text");
			this.menuAlwaysOnTop.Visible = ((bool)(resources.GetObject("menuAlwaysOnTop.Visible")));
			this.menuAlwaysOnTop.Click += new System.EventHandler(this.menuAlwaysOnTop_Click);
			// 
			// MyHideTimer
			// 
			this.MyHideTimer.Interval = 3000;
			this.MyHideTimer.Tick += new System.EventHandler(this.HideTimer);
			// 
			// mnuClearLog
			// 
			this.mnuClearLog.Enabled = ((bool)(resources.GetObject("mnuClearLog.Enabled")));
			this.mnuClearLog.Index = 1;
			this.mnuClearLog.Shortcut = ((System.Windows.Forms.Shortcut)(resources.GetObject("mnuClearLog.Shortcut")));
			this.mnuClearLog.ShowShortcut = ((bool)(resources.GetObject("mnuClearLog.ShowShortcut")));
			this.mnuClearLog.Text = resources.GetString("mnuClearLog.Text");
			this.mnuClearLog.Visible = ((bool)(resources.GetObject("mnuClearLog.Visible")));
			this.mnuClearLog.Click += new System.EventHandler(this.mnuClearLog_Click);
			// 
			// MyLogTimer
			// 
			this.MyLogTimer.Enabled = true;
			this.MyLogTimer.Interval = 500;
			this.MyLogTimer.Tick += new System.EventHandler(this.MyLogTimer_Tick);
			// 
			// MainFrm
			// 
			this.AccessibleDescription = ((string)(resources.GetObject("$this.AccessibleDescription")));
			this.AccessibleName = ((string)(resources.GetObject("$this.AccessibleName")));
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this.LogMessages);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.HelpButton = true;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.Menu = this.mainMenu1;
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "MainFrm";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.ShowInTaskbar = false;
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Resize += new System.EventHandler(this.MainFrm_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainFrm_Closing);
			this.Load += new System.EventHandler(this.MainFrm_Load);
			this.Closed += new System.EventHandler(this.MainFrm_Closed);
			this.ResumeLayout(false);

        }
        #endregion Window Form Designer generated code
        #region Menu Options

        /// <summary>
        /// Handler for the Data Protection menu item. It opens the data protection configuration.
        /// </summary>
        private void ChangePassword(object sender, System.EventArgs e)
        {
            StudioDataProtection dataProtection = new StudioDataProtection();
            dataProtection.Configure();
        }

        /// <summary>
        /// The dialog is a WPF window. WindowInteropHelper makes this form's handle its owner so
        /// that the modal dialog stays above the tray form.
        /// </summary>
        private void ManageGalletoOnlineConnections(object sender, System.EventArgs e)
        {
            Studio.ADOServer.ADO.StWWCloudConfigDlg cloudConfig = new Studio.ADOServer.ADO.StWWCloudConfigDlg();
            var interopHelper = new System.Windows.Interop.WindowInteropHelper(cloudConfig);
            interopHelper.Owner = this.Handle;
            cloudConfig.ShowDialog();
        }

        /// <summary>
        /// Checks proxy_url, then http_proxy, then https_proxy, and uses the first non-empty value
        /// as the default proxy for all WebRequests in the process. For example, if only
        /// https_proxy is set, that value is used and both log messages are written. Returns true
        /// when a proxy was set, although Main ignores the result.
        /// </summary>
        private static bool SetGlobalProxy()
        {
            string aGoProxy = Environment.GetEnvironmentVariable("proxy_url");
            if (string.IsNullOrEmpty(aGoProxy))
            {
                aGoProxy = string.IsNullOrEmpty(aGoProxy) ? Environment.GetEnvironmentVariable("http_proxy") : aGoProxy;
                aGoProxy = string.IsNullOrEmpty(aGoProxy) ? Environment.GetEnvironmentVariable("https_proxy") : aGoProxy;
                if (!string.IsNullOrEmpty(aGoProxy))
                {
                    Logger.Log(LogType.information, 0, 0, "Using proxy from HTTP_PROXY or HTTPS_PROXY environement variable");
                }
            }

            if (!string.IsNullOrEmpty(aGoProxy))
            {
                WebRequest.DefaultWebProxy = new WebProxy(aGoProxy);
                Logger.Log(LogType.information, 0, 0, string.Format("Using Proxy: {0}", aGoProxy));
                return true;
            }
            return false;
        }
        #endregion
        #region Main form

        static MainFrm frm = null;
        static int nPort = 3997;
        static bool bNoAsk = false;

		//
		// The main entry point for the application.
		//
		[STAThread]
		static void Main(string[] args)
		{
			Logger.Log(LogType.information, 0, 0, "ADOGateway Start" );
            SetGlobalProxy();

			// Convert.ToInt32 throws on an argument that isn't a number, which ends Main before
			// the mutex is created. With no arguments the port stays at 3997.
			if( args.Length > 0 )
				nPort = Convert.ToInt32(args[0]) ;


			IntPtr hMutex;

			// The port is part of the mutex name, so instances on different ports don't block each
			// other. Asking for initial ownership only succeeds when this call creates the mutex.
			hMutex = CreateMutexW( IntPtr.Zero, true, string.Format("StADOSvr Gateway Mutex {0}", nPort)); 

			if (hMutex.Equals(IntPtr.Zero))
				return;

			// If another instance owns the mutex, the one-second wait times out and this process
			// exits without showing anything.
			if (WaitForSingleObject( hMutex, 1000 ) != WAIT_OBJECT_0)
				return;


			// Blocks until the form closes. Only after that is the mutex released, which lets
			// another instance take the port.
			Application.Run( new MainFrm() );


			ReleaseMutex(hMutex);
			CloseHandle(hMutex);
		}


		private void MainFrm_Load(object sender, System.EventArgs e)
		{
			// The port must be set before the listener thread starts so that ThreadProc sees it.
			StTcpServer.port = nPort ;
			this.Text += " (" + nPort + ")" ;
			listenerThread = new Thread( new ThreadStart(StTcpServer.ThreadProc )) ;
			listenerThread.Start();


			// hide in tray
			this.Hide();
			// Hiding from Load alone doesn't keep the form hidden, because it is shown after Load
			// returns. The timer hides it again after 100 ms, replacing the 3000 ms interval set
			// in the designer.
			MyHideTimer.Enabled=true;
			MyHideTimer.Interval=100;

			menuShowLog.Checked=false;
		}

		private void MainFrm_Closed(object sender, System.EventArgs e)
		{
			// This only signals the listener thread to stop; it doesn't wait for the thread to
			// finish.
			StTcpServer.end = true;
			TrayIcon.Visible = true;
			if(m_about!=null)
				m_about.Close();
		}

		private void menuAbout_Click(object sender, System.EventArgs e)
		{
			// Reuses one About window and brings it forward instead of opening another.
			if(m_about==null)
			{
				m_about=new About();
				m_about.Show();
			}
			m_about.Activate();
		}

		private void menuExit_Click(object sender, System.EventArgs e)
		{		
			Close();
		}

		private void TrayIcon_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
		}

		private void TrayIcon_DoubleClick(object sender, System.EventArgs e)
		{
			menuHide_Click(sender,e);						
		}

		/// <summary>
		/// menuHide.Checked means the window is currently hidden; the designer starts it checked.
		/// Setting TopMost on and then off raises the window above other applications without
		/// keeping it on top.
		/// </summary>
		private void menuHide_Click(object sender, System.EventArgs e)
		{
			if(!menuHide.Checked)
				this.Hide();
			else
			{
				base.Show();
				WindowState=FormWindowState.Normal;
				this.BringToFront();
				this.Focus();		
				TopMost=true;
				TopMost=false;
			}
			menuHide.Checked=!menuHide.Checked;

		}

		private void menuAlwaysOnTop_Click(object sender, System.EventArgs e)
		{
			if(menuAlwaysOnTop.Checked)
				TopMost=false;
			else
				TopMost=true;
			menuAlwaysOnTop.Checked=!menuAlwaysOnTop.Checked;

		}

		private void menuExit2_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void MainFrm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (bNoAsk)
				return;
			// The path is built from the assembly's CodeBase. Everything up to and including the
			// first ":\" is removed below to strip the URI prefix before the ini file is read.
			string baseName = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);

			baseName = baseName + "\\" + "StADOSvr.ini";

			int index = baseName.IndexOf(":\\" );
			baseName = baseName.Substring(index + 2 );
			// Check the StADOSvr.ini setting that disables the confirmation message when closing
			int i = Studio.ADOServer.Miscellaneous.IniFile.GetINIInt(baseName, "Options", "DisableCloseQuestion", 0);
			// A value of 1 closes without asking. The default of 0 asks for confirmation, and
			// answering No cancels the close.
			if(i == 1)
				return;
			DialogResult response = MessageBox.Show("Are you sure that you want to exit from Studio ADO Gateway?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
			if (response == DialogResult.No)
				e.Cancel = true;

		}
		/// <summary>
		/// One-shot: the timer disables itself after the first tick.
		/// </summary>
		private void HideTimer(object sender, System.EventArgs e)
		{
			this.Hide();			
			MyHideTimer.Enabled=false;
		

		}

		/// <summary>
		/// Keeps the log box 20 px narrower and 80 px shorter than the form. Minimizing sends the
		/// window to the tray and marks it hidden, so the next toggle shows it again.
		/// </summary>
		private void MainFrm_Resize(object sender, System.EventArgs e)
		{
			Control control=(Control)sender;
			LogMessages.Width=control.Width-20;
			LogMessages.Height=control.Height-80;
			if(WindowState==FormWindowState.Minimized)
			{
				menuHide.Checked=true;		
				this.Hide();
			}
		}

		private void menuHide2_Click(object sender, System.EventArgs e)
		{
			menuHide_Click(sender,e);
		}

		/// <summary>
		/// Moves the caret to the end after every update so the newest entries stay in view. Any
		/// failure is ignored.
		/// </summary>
		private void LogMessages_Change(object sender, System.EventArgs e)
		{
			try
			{			
				LogMessages.Focus();			
				LogMessages.SelectionStart=LogMessages.Text.Length;
				LogMessages.ScrollToCaret();
				LogMessages.SelectionLength=0;				
			}
			catch(Exception ex)
			{
				ex.GetType();
				
			}
		}

		/// <summary>
		/// Turns Logger output on or off. Load clears the check mark.
		/// </summary>
		private void menuShowLog_Click(object sender, System.EventArgs e)
		{
			menuShowLog.Checked=!menuShowLog.Checked;
			Logger.Enabled = (menuShowLog.Checked);
		}

		/// <summary>
		/// The dialog starts with the current settings. The new values are applied only on OK and
		/// affect only messages logged afterwards.
		/// </summary>
		private void menuOptions_Click(object sender, System.EventArgs e)
		{
			StADOConfigLog logSettingsDlg = new StADOConfigLog();

			logSettingsDlg.ShowDateTime = m_bShowDate;
			logSettingsDlg.ShowType = m_bShowType;
			logSettingsDlg.LogLevel = m_traceLevel;
			DialogResult result = logSettingsDlg.ShowDialog(this);
			if (result == DialogResult.OK)
			{
				m_bShowDate = logSettingsDlg.ShowDateTime ;
				m_bShowType = logSettingsDlg.ShowType ;
				m_traceLevel = logSettingsDlg.LogLevel ;
			}
		}

		private void mnuConnections_Click(object sender, System.EventArgs e)
		{
			StConnections scdlg = new StConnections();
			scdlg.ShowDialog(this);		
		}

		private void menuLogFile_Click(object sender, System.EventArgs e)
		{
			// Turning tracing on asks for a file first. If the dialog is cancelled, tracing is
			// still enabled and StTracer keeps whatever file name it already had.
			if(!menuLogFile.Checked)
				SetLogFilePath();
			menuLogFile.Checked= !menuLogFile.Checked ;
			StTracer.Enabled = menuLogFile.Checked;
		}

		private void SetLogFilePath()
		{
			SaveFileDialog logFileDlg = new SaveFileDialog();

			logFileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			// The default name carries the current time, so each trace file gets its own name.
			logFileDlg.FileName = string.Format("stAdoGtwLog{0:yyyy-MM-dd.HH.mm.ss}.csv", DateTime.Now);
			logFileDlg.Filter = "Commad Delimited (*.csv)|*.csv|All Files (*.*)|*.*";
			logFileDlg.FilterIndex = 1;
			if (logFileDlg.ShowDialog() == DialogResult.OK)
			{
				StTracer.SetFileName(logFileDlg.FileName);
			}
		}

		private void mnuClearLog_Click(object sender, System.EventArgs e)
		{
			// Only the displayed text is cleared. Messages still queued appear on the next tick.
			this.LogMessages.Text = "";
		}


		/// <summary>
		/// Rebuilds the displayed text as the current text plus the queued entries, then keeps only
		/// the last 32767 characters. For example, 30000 existing characters plus 5000 new ones
		/// gives 35000, so the first 2233 are removed. Trimming can cut an entry in the middle. The
		/// lock is held while Text is set, so threads calling Log wait during the update.
		/// </summary>
		private void MyLogTimer_Tick(object sender, System.EventArgs e)
		{
			try
			{
                Monitor.Enter(logMessageList);

                msgBuffer.Length = 0;
                msgBuffer.Append(LogMessages.Text);

                foreach (string mymessage in logMessageList)
                {
                    msgBuffer.Append(mymessage);
                    // Trims while appending, so the buffer never grows much past 65534 characters
                    // even when a large backlog arrives.
                    if (msgBuffer.Length > 65534)
                    {
                        msgBuffer.Remove(0, 32767);
                    }
                }
                logMessageList.Clear();

                if (msgBuffer.Length > 32767)
                {
                    msgBuffer.Remove(0, msgBuffer.Length - 32767);
                }

                LogMessages.Text = msgBuffer.ToString();
			}
			finally
			{
                Monitor.Exit(logMessageList);
			}
		}
		#endregion
	}
}
