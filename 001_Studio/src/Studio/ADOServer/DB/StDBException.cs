/*
 * Exception for database failures that carries the connection ID and the SQL text alongside the
 * error message, and can wrap an inner exception.
 */
using System;

namespace Studio.ADOServer.DB
{
    /// <summary>
    /// Summary description for StException.
    /// </summary>
    internal class StDBException : Exception
    {
        internal StDBException( int connectionID, string sqlCommand, string errorMessage ) : this( connectionID, sqlCommand, errorMessage, null )
		{
		}

		internal StDBException( int connectionID, string sqlCommand, string errorMessage, Exception ex )
            : base( errorMessage, ex )
		{
			m_connId = connectionID;
			m_SqlCommand = sqlCommand;
			m_errorMessage = errorMessage;
		}

		internal int ConnectionID
		{
			get
			{
				return m_connId;
			}
		}

		/// <summary>
		/// Appends the SQL after the message when the SQL is not blank. For example, "Timeout" and
		/// "SELECT 1" give "Timeout(SQL: SELECT 1)"; a null message yields just the SQL part.
		/// </summary>
		public override string Message
		{
			get
			{
				string info = "";
				if( m_errorMessage != null ) info += m_errorMessage;
				if( m_SqlCommand != null && m_SqlCommand.Trim().Length > 0 ) info += "(SQL: " + m_SqlCommand + ")";
				return info;
			}
		}

		//
		// Private members and properties
		//

		protected int m_connId;
		protected string m_SqlCommand;
		protected string m_errorMessage;
	}

}
