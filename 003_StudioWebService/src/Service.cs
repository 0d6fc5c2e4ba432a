using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web;
using System.Web.Configuration;
using System.Web.Services;
using System.Configuration;
using System.Runtime.InteropServices;

namespace StudioWebService
{
	public class Service : System.Web.Services.WebService
	{
		// TCP Default Port
		private int tcpPort = 1234;
		public Service( ) : base( )
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}

		[DllImport("StudioToolkit.dll")]
		public static extern int StudioEnableContainer( );
		[DllImport("StudioToolkit.dll")]
		public static extern void StudioCleanup( );
		[DllImport("StudioToolkit.dll", CharSet=CharSet.Unicode)]
		public static extern int StudioConnect2(string remoteAddress, int remotePort, string proxyAddress, int proxyPort, string gatewayAddress, int httpPolling, out IntPtr handleConnection);
		[DllImport("StudioToolkit.dll", CharSet=CharSet.Unicode)]
		public static extern int StudioSetCurrentConnection(IntPtr handleConnection);
		[DllImport("StudioToolkit.dll")]
		public static extern void StudioDisconnect( );
		[DllImport("StudioToolkit.dll", CharSet=CharSet.Unicode)]
		public static extern int DBGetVar(CVar tag, string name);
		[DllImport("StudioToolkit.dll", CharSet=CharSet.Unicode)]
		public static extern IntPtr UNReadString(CVar tag, System.Text.StringBuilder RetValue, int numMaxSize);
		[DllImport("StudioToolkit.dll", CharSet=CharSet.Unicode)]
		public static extern void UNWriteString(CVar tag, string RetValue, int numTask);
		[DllImport("StudioToolkit.dll", CharSet=CharSet.Unicode)]
		public static extern int SEGetDbSpyWrite( );	//#RM22517

		[StructLayout(LayoutKind.Sequential)]
		public class CVar {
			public short	m_nVar;
			public short	m_nIndex;
			public int	m_nVal1;                         
		}
		
		[StructLayout(LayoutKind.Sequential)]
		public class CReturnValue {
			public string strValue;
			public int numStatus;
			
			public void SetReturnValue(string strSetValue, int numSetStatus)
			{
				strValue = strSetValue;
				numStatus = numSetStatus;
			}
		}

		#region Component Designer generated code

		/// <summary> 
		///		Required method for Designer support - do not modify 
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			tcpPort = 1234;
			try {
				Configuration configuration = WebConfigurationManager.OpenWebConfiguration("/StudioWebService");

				if (null != configuration.AppSettings.Settings && configuration.AppSettings.Settings.Count > 0) {
					KeyValueConfigurationElement element = configuration.AppSettings.Settings["StudioTCPPort"];


			        if(element != null)
			        {
				        tcpPort = Int32.Parse(element.Value);
				    }
				}
			} catch (Exception e) {
				tcpPort = 1234; // Default Value
				System.Diagnostics.Trace.WriteLine(e.Message);
			}
		}
		/// <summary>
		///		Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}	
		#endregion
		
		private System.ComponentModel.IContainer components;
		
		[WebMethod ]
		public CReturnValue ReadTag(string TagName) 
		{
			// Create and Initialize our Return Value struct
			CReturnValue returnValue = new CReturnValue();

			int nResult = StudioEnableContainer();

			IntPtr connectionHandle;
			// Connect to the Studio Runtime (Uses DBSPY tcp port)
			nResult = StudioConnect2("127.0.0.1", tcpPort, "", 0, "", 0,	out connectionHandle );
			if( nResult != 0 )
			{
				returnValue.SetReturnValue(nResult.ToString(), -1);
				return returnValue;
			}

			// Set the current connection handle to our new connection and
			// store for future calls to StudioSetCurrentConnection()
			StudioSetCurrentConnection(connectionHandle);

			CVar var = new CVar();

			// Get DB Var
			try
			{
				nResult = DBGetVar(var, TagName);
			}
			catch (Exception e) {
				returnValue.SetReturnValue(e.Message, -2);
				StudioDisconnect();
				StudioCleanup();
				return returnValue;
			}

			if (nResult != 0 ) {
				System.Text.StringBuilder RetValue = new System.Text.StringBuilder(4096);
				UNReadString(var, RetValue, 512*2+1);

				string strRetValue = RetValue.ToString();
				returnValue.SetReturnValue(strRetValue, 0);
			}
			else {
				returnValue.SetReturnValue("", -3);
			}
			StudioDisconnect();
			StudioCleanup();

			return returnValue;
		}

        [WebMethod]
        public CReturnValue WriteTag(string TagName, string TagValue)
        {
            // Create and Initialize our Return Value struct
            CReturnValue returnValue = new CReturnValue();
			int nResult = StudioEnableContainer();

			IntPtr connectionHandle;

			// Connect to the Studio Runtime (Uses DBSPY tcp port)
			nResult = StudioConnect2("127.0.0.1", tcpPort, "", 0, "", 0, out connectionHandle);
            if (nResult != 0)
            {
                returnValue.SetReturnValue(nResult.ToString(), -1);
				return returnValue;
			}

			// Set the current connection handle to our new connection and
			// store for future calls to StudioSetCurrentConnection()
			StudioSetCurrentConnection(connectionHandle);

			//#RM22517 - #start
			//Check if Writing is enabled on the target project
			if (SEGetDbSpyWrite() == 0)
			{
				returnValue.SetReturnValue("", -4);
				StudioDisconnect();
				StudioCleanup();
				return returnValue;
			}
			//#end

            CVar var = new CVar();

            // Get DB Var
            try
            {
                nResult = DBGetVar(var, TagName);
            }
            catch (Exception e)
            {
                returnValue.SetReturnValue(e.Message, -2);
				StudioDisconnect();
				StudioCleanup();
                return returnValue;
            }

            if (nResult != 0)
            {
                UNWriteString(var, TagValue, -1);
				returnValue.SetReturnValue(TagValue, 0);
            }
            else
            {
                returnValue.SetReturnValue("", -3);
            }
			StudioDisconnect();
			StudioCleanup();

			return returnValue;
        }
	}
}
