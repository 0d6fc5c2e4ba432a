/*
 * Holds the settings a client sends to open a database connection: connection string, credentials,
 * retry interval, option flags and query timeout. It writes these settings to an StBuffer and
 * reads them back. FromBuffer expects the fields in the order ToBuffer writes them: version,
 * connection string, user, password, retry interval, flags, timeout. From version 2 on, the three
 * strings arrive protected and go through StudioDataProtection before use.
 */
using System;

using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
    /// <summary>
    /// Summary description for StConnectionConfig.
    /// </summary>
    internal class StDBConnectionConfig
    {
        private int m_retryInterval;
        /// <summary>
        /// Bit field behind the three *Disabled properties: bit 0 is milliseconds, bit 1 is primary
        /// key and bit 2 is delimiters. For example, a value of 5 means milliseconds and delimiters
        /// are disabled.
        /// </summary>
        private int m_flags;
        private int m_version = 1;
        private string m_connection = "";
        private string m_user = "";
        private string m_pass = "";
        private int m_queryTimeout = 60;

        public StDBConnectionConfig()
        {
        }

        public string ConnectionString
        {
            get { return m_connection; }
            set { m_connection = value; }
        }

        public string User
        {
            get { return m_user; }
            set { m_user = value; }
        }

        public string Password
        {
            get { return m_pass; }
            set { m_pass = value; }
        }

        public int RetryInterval
        {
            get { return m_retryInterval; }
            set { m_retryInterval = value; }
        }

        public bool MillisecondsDisabled
        {
            get { return ((m_flags & 1)>0); }
            // Sets or clears only bit 0 and leaves the other flags untouched; the next two
            // properties do the same for bits 1 and 2.
            set { if( value ) m_flags|=1; else m_flags&=~1; }
        }

        public bool PrimaryKeyDisabled
        {
            get { return ((m_flags & 2)>0); }
            set { if( value ) m_flags|=2; else m_flags&=~2; }
        }
        
        public bool DelimitersDisabled
        {
            get { return ((m_flags & 4)>0); }
            set { if( value ) m_flags|=4; else m_flags&=~4; }
        }

        public int Version
        {
            get
            {
                return m_version;
            }
            set
            {
                m_version = value;
            }
        }
        
        public int QueryTimeout
        {
            get
            {
                return m_queryTimeout;
            }
            set
            {
                m_queryTimeout = value;
            }
        }

        public void ToBuffer( StBuffer buf )
        {
            buf.AddValue(m_version);
            buf.AddValue(m_connection);
            buf.AddValue(m_user);
            buf.AddValue(m_pass);
            buf.AddValue(m_retryInterval/1000); // for version 1 compatibility
            buf.AddValue(m_flags);
            buf.AddValue(m_queryTimeout);
        }

        public void FromBuffer( StBuffer buf, bool clientHasDataProtection = true )
        {
            // The version read here decides whether the following three strings must be decrypted.
            int newVersion = (int)buf.GetValue();
            if( newVersion >= 2 )
            {
                StudioDataProtection dataProtection = new StudioDataProtection();
                // clientHasDataProtection is passed to DecryptField for each of the three fields;
                // how it is used is decided there.
                m_connection = dataProtection.DecryptField( (string)buf.GetValue(), clientHasDataProtection );
                m_user = dataProtection.DecryptField( (string)buf.GetValue(), clientHasDataProtection );
                m_pass = dataProtection.DecryptField( (string)buf.GetValue(), clientHasDataProtection );
            }
            else
            {
                m_connection = (string)buf.GetValue();
                m_user = (string)buf.GetValue();
                m_pass = (string)buf.GetValue();
            }
            m_retryInterval = (int)buf.GetValue();
            // The buffer carries the interval in units a thousand times coarser than the stored
            // value, so a 5 read from the buffer is stored as 5000.
            m_retryInterval*=1000;
            m_flags = (int)buf.GetValue();
            m_queryTimeout = (int)buf.GetValue();
        }

        /// <summary>
        /// Includes only the connection string; user and password are left out so they do not reach
        /// logs.
        /// </summary>
        override public string ToString()
        {
            string info = "";
            if( m_connection != null ) info += "<ConStr: " + m_connection + ">";
            // warning: never show password in log file
            return info;
        }
    }
}
