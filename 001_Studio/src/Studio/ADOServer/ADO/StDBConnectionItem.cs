/*
 * Counts how many users share one database connection. The constructor counts the first user and
 * Get adds one. Free takes one away and closes the open connection when the count reaches zero.
 */
using System.Data;
namespace Studio.ADOServer.ADO
{
	#region StDBConnection
	internal class StDBConnectionItem
	{
		#region Members

		private IDbConnection m_connection;
		private int m_count;
		#endregion

		#region Public Methods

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
		/// <summary>
		/// Each Get needs a matching Free. Once the count drops below 1, IsInUse reports false.
		/// </summary>
		public bool Free()
		{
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
		#endregion
	}
	#endregion
}
