/*
 * Holds one connection's settings and reads and writes them to an StBuffer in a fixed order:
 * version, connection string, user, password, retry interval, flags.
 */
using System;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
	/// <summary>
	/// Summary description for StDBConnectionConfig.
    /// This class holds the connection settings.
	/// </summary>
	internal class StDBConnectionConfig
	{
		public StDBConnectionConfig()
		{
		}
		private string m_connection = "";
		private string m_user = "";
		private string m_pass = "";
		/// <summary>
		/// Held in milliseconds but written to the buffer in whole seconds. For example, 2500 is
		/// written as 2, and FromBuffer reads that back as 2000.
		/// </summary>
		private int m_retryInterval = 0;
		/// <summary>
		/// Bits 0x1, 0x2 and 0x4 back MillisecondsDisabled, PrimaryKeyDisabled and
		/// DelimitersDisabled.
		/// </summary>
		private int m_flags = 0;
		private int m_version = 1;

		public string ConnectionString
		{
			get	{	return m_connection; 	}
			set {	m_connection = value; 	}
		}

		public string User
		{
			get	{	return m_user; 	}
			set {	m_user = value; 	}
		}

		public string Password
		{
			get	{	return m_pass; 	}
			set {	m_pass = value; 	}
		}
		public int RetryInterval
		{
			get	{	return m_retryInterval; 	}
			set {	m_retryInterval = value; 	}
		}
		public bool MillisecondsDisabled
		{
			get	{	return (m_flags & 0x1) > 0; 	}
			set {	
				if(value)
				{
					m_flags |= 0x1;
				}
				else
				{
					// Clearing a flag with this mask also zeroes the three highest bits of
					// m_flags.
					m_flags &= (~0x1) & 0x1FFFFFFF;
				}
			}
		}
		public bool PrimaryKeyDisabled
		{
			get	{	return (m_flags & 0x2) > 0; 	}
			set {	
				if(value)
				{
					m_flags |= 0x2;
				}
				else
				{
					m_flags &= (~0x2) & 0x1FFFFFFF;
				}
			}
		}
		public bool DelimitersDisabled
		{
			get	{	return (m_flags & 0x4) > 0; 	}
			set {	
				if(value)
				{
					m_flags |= 0x4;
				}
				else
				{
					m_flags &= (~0x4) & 0x1FFFFFFF;
				}
			}
		}
		public int Version
		{
			get	{	return m_version; 	}
			set {	m_version = value; 	}
		}
		public void ToBuffer(StBuffer buf)
		{
			buf.AddValue(m_version);
			buf.AddValue(m_connection);
			buf.AddValue(m_user);
			buf.AddValue(m_pass);
			buf.AddValue(m_retryInterval / 1000);
			buf.AddValue(m_flags);
		}
		public void FromBuffer(StBuffer buf)
		{
			int version = (int)buf.GetValue();
			// From version 2 on, the three strings are decrypted with StudioDataProtection; older
			// buffers hold them as plain strings.
			if (version >= 2)
			{
				StudioDataProtection dataprot = new StudioDataProtection();
				m_connection = dataprot.Decrypt((String)buf.GetValue());
				m_user = dataprot.Decrypt((String)buf.GetValue());
				m_pass = dataprot.Decrypt((String)buf.GetValue());
			}
			else
			{
			m_connection = (string)buf.GetValue();
			m_user = (string)buf.GetValue();
			m_pass = (string)buf.GetValue();
			}
			
			m_retryInterval = (int)buf.GetValue();		m_retryInterval *= 1000;
			m_flags = (int)buf.GetValue();
		}
		public override string ToString()
		{
			// Only the connection string is included; user and password are left out.
			string str="";
			if(m_connection != null)
			{
				str = str + "<ConStr: " + m_connection + ">";
			}
			return str;
		}
	}
}
