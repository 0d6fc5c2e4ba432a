/*
 * Reference-counts one shared connection: creation counts as the first user, Get adds one, Free
 * removes one and closes an open connection when the count reaches zero.
 */
using System.Data;

namespace Studio.ADOServer.ADO
{
    internal class StDBConnectionItem
    {
        private IDbConnection m_connection;
        private int m_count;

        public StDBConnectionItem(IDbConnection connection)
        {
            m_connection = connection;
            m_count = 1;
        }

        public IDbConnection Get()
        {
            m_count++;
            return m_connection;            
        }

        public bool Free()
        {   
            // Free always returns true; calls beyond the references taken leave the count negative
            // and IsInUse false.
            m_count--;

            if (m_count == 0 && m_connection != null && m_connection.State == ConnectionState.Open)
                m_connection.Close();

            return true;
        }

        public bool IsInUse()
        {
            if (m_count > 0)
                return true;

            return false;
        }
    }
}
