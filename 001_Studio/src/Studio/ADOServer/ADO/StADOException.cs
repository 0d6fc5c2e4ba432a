/*
 * Carries the failing SQL text, the inner exception and whichever configuration was in use, and
 * builds its message from them when read. Each constructor sets either the database or the other
 * configuration, leaving the other null, and the Message getter appends only the parts that are
 * set.
 */
using System;

namespace Studio.ADOServer.ADO
{
	/// <summary>
	/// Every exception thrown from this API when there is an error will be
	/// one of these.
	/// </summary>
	internal class StADOException : System.Exception
	{
		protected StDBConfig m_config;
		protected StWWConfig m_wwconfig;
		protected string m_commandString;
		protected Exception m_e;
		protected string m_errorMessage;

		public StADOException(StDBConfig config, string commandString, Exception e ) : base()
		{
			m_config = config;
			m_commandString = commandString;
			m_e = e;
		}

		public StADOException(StDBConfig config, string commandString, Exception e, string errorMessage ) : base()
		{
			m_config = config;
			m_commandString = commandString;
			m_e = e;
			m_errorMessage = errorMessage;
		}

		public StADOException( StWWConfig wwconfig, string commandString, Exception e ) : base()
		{
			m_wwconfig = wwconfig;
			m_commandString = commandString;
			m_e = e;
		}

		public StADOException( StWWConfig wwconfig, string commandString, Exception e, string errorMessage ) : base()
		{
			m_wwconfig = wwconfig;
			m_commandString = commandString;
			m_e = e;
			m_errorMessage = errorMessage;
		}

		/// <summary>
		/// Composes inner message, then " - " and the extra message, then the configuration text
		/// and "&lt;SQL: ...&gt;"; with no inner exception the extra message starts the text
		/// without a separator.
		/// </summary>
		public override string Message
		{
			get
			{
				string retVal = "";
				if( this.m_e != null )
					retVal = this.m_e.Message;
				if( m_errorMessage != null ) 
				{
					if( retVal.Length > 0 )
						retVal += " - ";
					retVal += m_errorMessage;
				}
				if( m_config != null )
					retVal += m_config.ToString();

				if( m_wwconfig != null )
					retVal += m_wwconfig.ToString();

				if( m_commandString != null )
					retVal += "<SQL: " + this.m_commandString + ">";

				return retVal;
			}
		}		
	}
}
