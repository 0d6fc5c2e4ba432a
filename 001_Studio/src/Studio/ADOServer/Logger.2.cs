/*
 * Sends log entries to the main window and to the tracer, each behind its own static switch, and
 * adds a variant that appends the connection string with passwords masked.
 */
using System;
using System.Data.Common; 
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
	/// <summary>
	/// A Class that allows logging of records onto the parent window
	/// </summary>
	internal class Logger
	{
		/// <summary>
		/// Shared by every caller; it controls only the main-window output, not tracing.
		/// </summary>
		private static bool m_isEnabled;

		private Logger(){ m_isEnabled = false; }

		public static bool Enabled
		{
			get { return m_isEnabled; }
			set { m_isEnabled = value; }
		}

		internal static void Log(LogType type, long clientID, int connID, string message, string detail)
		{
			// Trace-level entries never reach the window, only the tracer.
			if (m_isEnabled)
			{
				// Add to the parent window
                if (type != LogType.trace)
                {
                    MainFrm.Log(type, clientID, connID, message, detail);
                }
			}

            // Checked separately from Enabled, so tracing keeps working while window logging is
            // off.
            if (StTracer.Enabled)
            {
                // Add to the trace
                StTracer.Trace(type, clientID, connID, message, detail);
            }
		}

		internal static void Log(LogType type, long clientID, int connID, string message)
		{
			Log(type, clientID, connID, message, "");
		}

        internal static void LogConnectionString(LogType type, long clientID, int connID, string message, string detail, string connection_string)
        {
            // The detail becomes e.g. ERROR DETAIL: text ; CONNECTION STRING: masked string.
            string stringText = type.ToString().ToUpper() + " DETAIL: " + detail;
            if (!String.IsNullOrEmpty(connection_string)) {
                // DbConnectionStringBuilder matches keys without regard to case, so Password and
                // PWD are masked too.
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = connection_string;

                if (builder.ContainsKey("password"))
                {
                    builder["password"] = "*****";
                }

                if (builder.ContainsKey("pwd"))
                {
                    builder["pwd"] = "*****";
                }

                stringText += " ; CONNECTION STRING: " + builder.ToString();
            }
            
			Log(type, clientID, connID, message, stringText);
        }
    }
}
