/*
 * Sends log entries to up to two places, the main frame log and the tracer, each with its own
 * switch. Both Log overloads and LogConnectionString end in the five-argument Log, so the routing
 * rules live in one place. LogConnectionString first masks passwords in a connection string and
 * adds it to the detail text.
 */
using System;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
    /// <summary>
    /// Provides StADOSvr logging. Wired to MainFrm.Log and StTracer.Trace
    /// </summary>
    class Logger
    {
        /// <summary>
        /// Shared by every caller; as a static bool it starts false, so the main frame gets nothing
        /// until Enabled is set.
        /// </summary>
        static bool m_isEnabled;

        #region ctor
        /// <summary>
        /// Private constructor to prevent creating an instance of the Logger class.
        /// </summary>
        Logger() { m_isEnabled = false; }
        #endregion

        /// <summary>
        /// Enable or disables StADOSvr logging to MainFrm log; logging and tracing can be used at the same time.
        /// </summary>
        public static bool Enabled
        {
            get { return m_isEnabled; }
            set { m_isEnabled = value; }
        }

        /// <summary>
        /// Logs StADOSvr operations which can be displayed in the server's main frame window or in a trace. At least one of them must be turned on by calling Enable or StTracer.Enable.
        /// </summary>
        /// <param name="type">Log entry type, typeof(LogType)</param>
        /// <param name="clientID">Client ID</param>
        /// <param name="connID">DB Connection ID</param>
        /// <param name="message">Log entry message</param>
        /// <param name="detail">Log entry details</param>
        /// <seealso cref="LogType"/>
        /// <seealso cref="StTracer"/>   
        internal static void Log(LogType type, long clientID, int connID, string message, string detail)
        {
            // Trace entries never reach the main frame, even when it is enabled; they go only to
            // the tracer.
            if (m_isEnabled && type != LogType.trace)
                MainFrm.Log(type, clientID, connID, message, detail);

            // This check is independent of the first, so one entry can reach both places.
            if (StTracer.Enabled)
                StTracer.Trace(type, clientID, connID, message, detail);
        }
        /// <summary>
        /// Logs StADOSvr operations which can be displayed in the server's main frame window or in a trace. At least one of them must be turned on by calling Enable or StTracer.Enable.
        /// </summary>
        /// <param name="type">Log entry type, typeof(LogType)</param>
        /// <param name="clientID">Client ID</param>
        /// <param name="connID">DB Connection ID</param>
        /// <param name="message">Log entry message</param>
        /// <seealso cref="LogType"/>
        /// <seealso cref="StTracer"/>   
        internal static void Log(LogType type, long clientID, int connID, string message) { Log(type, clientID, connID, message, ""); }

        /// <summary>
        /// Logs StADOSvr operations which can be displayed in the server's main frame window or in a trace. At least one of them must be turned on by calling Enable or StTracer.Enable.
        /// </summary>
        /// <param name="type">Log entry type, typeof(LogType)</param>
        /// <param name="clientID">Client ID</param>
        /// <param name="connID">DB Connection ID</param>
        /// <param name="message">Log entry message</param>
        /// <param name="detail">Log entry details</param>
        /// <param name="connection_string"> connection string for DB</param>
        /// <seealso cref="LogType"/>
        /// <seealso cref="StTracer"/>   
        internal static void LogConnectionString(LogType type, long clientID, int connID, string message, string detail, string connection_string)
        {
            // The type name is upper-cased as a prefix, for example a trace entry with detail "x"
            // gives "TRACE DETAIL: x".
            string detailText = type.ToString().ToUpper() + " DETAIL: " + detail;

            // With a null or empty connection string, only the prefixed detail is logged.
            if (!String.IsNullOrEmpty(connection_string))
            {
                System.Data.Common.DbConnectionStringBuilder builder = new System.Data.Common.DbConnectionStringBuilder();
                // A malformed connection string makes the builder throw here, and the exception
                // leaves this method.
                builder.ConnectionString = connection_string;

                // The builder matches keys without regard to case, so "Password=abc" also becomes
                // "*****". Both spellings are checked because either may appear.
                if (builder.ContainsKey("password"))
                    builder["password"] = "*****";
                if (builder.ContainsKey("pwd"))
                    builder["pwd"] = "*****";
                
                detailText += " ; CONNECTION STRING: " + builder.ToString();
            }

            Log(type, clientID, connID, message, detailText);
        }
    }
}
