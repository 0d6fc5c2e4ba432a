/*
 * Holds a query-mode constant and an exception that wraps a database failure together with the
 * configuration and SQL text involved in it.
 */
using System;
using System.Windows.Forms;

namespace StADOSvr.ADO
{
	/// <summary>
	/// Summary description for ADOConstants.
	/// </summary>
	public class ADOConstants
	{
		// Query return with random access
		public const int ST_ADO_QUERY_RANDOM = 1;

		/// <summary>
		/// Private so the class cannot be instantiated; it only carries constants.
		/// </summary>
		private ADOConstants()
		{
		}

	}
	public class StADOException : Exception 
	{
		/// <summary>
		/// Exception exception.
		/// </summary>
		/// <param name="e">InnerException</param>
		public StADOException(StDBConfig config, string commandString, Exception e) 
		{
			this.m_config = config;
			this.m_commandString = commandString;
			this.m_e = e;
		}
		/// <summary>
		/// Exception exception.
		/// </summary>
		/// <param name="e">InnerException</param>
		public StADOException(StDBConfig config, string commandString, Exception e, string errorMessage) 
		{
			this.m_config = config;
			this.m_commandString = commandString;
			this.m_e = e;
			this.m_errorMessage = errorMessage;
		}

		/// <summary>
		/// Joins the inner message, then " - " and the extra text, then the config's string form
		/// and the SQL text; for example inner "Timeout", extra "x" and SQL "SELECT 1" give
		/// "Timeout - x", then the config text with no separator, then "&lt;SQL: SELECT 1&gt;".
		/// </summary>
		public override string Message 
		{
			get
			{
				string message = "";
				if (m_e != null) 
				{
					message = m_e.Message;
				}
				if (m_errorMessage != null) 
				{
					if (message.Length > 0) 
					{
						message += " - ";
					}
					message += m_errorMessage;
				}
			
				if (m_config != null) 
				{
					message += m_config.ToString();
				}

				if (m_commandString != null) 
				{
					message += "<SQL: " + m_commandString +">";
				}
			
				return message;
			}
		}

	
		protected StDBConfig m_config = null;
		protected string m_commandString = null;
		protected Exception m_e = null;
		protected string m_errorMessage = null;
	}

}
