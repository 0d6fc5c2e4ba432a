/*
 * Appends comma-separated trace rows to a single file held in static state. SetFileName opens or
 * reopens the writer and writes a header row, Trace formats and writes one row while tracing is
 * enabled, and End closes the writer. Writes are serialized under a lock and the writer is flushed
 * after every 51 lines, so up to 50 recent rows can wait in the buffer until the next flush or
 * End.
 */
using System;
using System.IO;
using System.Threading;
using Studio.ADOServer.Miscellaneous;
using System.Diagnostics;

namespace Studio.ADOServer
{
    public class StTracer
    {
        private static bool m_isEnabled = false;
        private static string m_fileName = null;

        /// <summary>
        /// The output stream.
        /// </summary>
        private static StreamWriter m_writer = null;
        private static readonly object m_locker = new object();
        private static int m_counter = 0;

        public static void SetFileName(string fileName)
        {
            // Switching to a different file closes the current writer first; setting the same name
            // keeps the open writer and appends another header row.
            if (!String.IsNullOrEmpty(m_fileName) && m_fileName != fileName)
            {
                End();
            }
            m_fileName = fileName;
            OpenFile();
            WriteToFile("Date/Time,Client ID,Connection ID,Message Type,Message,Detail");
        }

        private StTracer(string fileName)
        {
            SetFileName(fileName);
        }

        /// <summary>
        /// Enabled gates only Trace; SetFileName writes its header row whether or not tracing is
        /// enabled.
        /// </summary>
        public static bool Enabled
        {
            set
            {
                m_isEnabled = value;
            }
            get
            {
                return m_isEnabled;
            }
        }

        public static void Trace(LogType type, long clientID, int connID, string message)
        {
            StTracer.Trace(type, clientID, connID, message, "");
        }

        // Returns the string to separe string.
        public static string NewLine
        {
            get
            {
                return System.Environment.NewLine;
            }
        }
        // Traces a message.
        public static void Trace(LogType type, long clientID, int connID, string message, string detail)
        {
            // Newlines in message and detail become spaces, so each trace stays on one CSV row.
            if (!m_isEnabled)
                return;

            WriteToFile(FormatTraceMessage(
                                   clientID, connID, type,
                                    message.Replace(StTracer.NewLine, " "), detail.Replace(StTracer.NewLine, " ")
                                   )
                           );
        }

        private static void WriteToFile(string messageToWrite)
        {
            Monitor.Enter(m_locker);
            try
            {
                if (m_writer != null)
                {
                    Monitor.Enter(m_writer); // we dont want to be flushed or closed or another WriteToFile before this one is done
                    try
                    {
                        m_writer.WriteLine(messageToWrite);
                        m_counter++;
                        if (m_counter > 50)
                        {
                            m_writer.Flush();
                            m_counter = 0;
                        }
                    }
                    finally
                    {
                        Monitor.Exit(m_writer);
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_locker);
            }
        }

        private static string FormatTraceMessage(long clientID, int connID, LogType type, string message, string detail)
        {
            // Example: clientID 7 is padded to 007, connID 255 is written as 0xFF, and double
            // quotes inside message or detail become single quotes so the quoted fields stay
            // intact.
            return String.Format("{0:yyyy-MM-dd HH:mm:ss.fff},{1:000},0x{2:X},{3},\"{4}\",\"{5}\"",
                                    DateTime.Now, clientID, connID, type,
                                    message.Replace("\"", "\'"), // replace inner double quotes with '
                                    detail.Replace("\"", "\'"));    // replace inner double quotes with '
        }

        private static void OpenFile()
        {
            if (m_writer == null)
            {
                // ASCII encoding writes every non-ASCII character as a question mark.
                m_writer = new StreamWriter(m_fileName, true, System.Text.Encoding.ASCII); // Appending to the file is needed when user disables it temprorary
            }
        }

        /// <summary>
        /// End takes the shared lock and then the writer's own monitor, as WriteToFile does while
        /// writing; after End, WriteToFile drops messages until SetFileName opens a writer again.
        /// </summary>
        internal static void End()
        {
            Monitor.Enter(m_locker);
            try
            {
                if (m_writer != null)
                {
                    Monitor.Enter(m_writer);
                    try
                    {
                        m_writer.Close();
                    }
                    finally
                    {
                        Monitor.Exit(m_writer);
                        m_writer = null;
                    }

                }
            }
            finally
            {
                Monitor.Exit(m_locker);
            }
        }
    }
}
