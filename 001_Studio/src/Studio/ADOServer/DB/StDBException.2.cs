/*
 * Database exception that carries the connection ID, the SQL text involved and the error message.
 * Its Message joins the error text and the SQL.
 */
using System;

namespace Studio.ADOServer.DB
{
	/// <summary>
	/// Summary description for StDBException.
	/// </summary>
	internal class StDBException : Exception
    {
        #region Members
        protected int m_connId;
        protected string m_SqlCommand;
        /// <summary>
        /// Kept apart from the base message, so Message can be rebuilt from it together with the
        /// SQL.
        /// </summary>
        protected string m_errorMessage;
        #endregion

        #region Methods
        internal StDBException(int connectionID, string sqlCommand, string errorMessage)
             : this(connectionID, sqlCommand, errorMessage, null)
        {
        }
        internal StDBException(int connectionID, string sqlCommand, string errorMessage, Exception ex)
            : base(errorMessage,ex)

        {
            m_connId = connectionID;
            m_SqlCommand = sqlCommand;
            m_errorMessage = errorMessage;
        }
        #endregion

        #region Properties
        internal int ConnectionID
        {
            get { return m_connId; }
        }

        /// <summary>
        /// Builds the error text followed by the SQL when there is any. For example, "Timeout" with
        /// "SELECT 1" gives "Timeout(SQL: SELECT 1)". Null, empty or whitespace-only SQL adds
        /// nothing.
        /// </summary>
        public override string Message
        {
            get
            {
                string msg = "";
                if (m_errorMessage != null)
                {
                    msg = msg + m_errorMessage;
                }
                if (m_SqlCommand != null && m_SqlCommand.Trim().Length > 0)
                {
                    msg = msg + "(SQL: " + m_SqlCommand + ")";
                }
                return msg;
            }
        }
        #endregion
    }
}
