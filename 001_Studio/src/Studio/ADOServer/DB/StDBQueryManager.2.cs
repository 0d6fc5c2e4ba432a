/*
 * Keeps all live server-side queries in one static table keyed by random positive integer handles.
 * Create builds and fills a query before taking the lock, so a failed fill registers nothing;
 * then, under the lock, it draws handles until it finds one not in use. Remove, GetQuery and
 * GetQueryList look handles up under the same lock.
 */
using System;
using System.Collections;

namespace Studio.ADOServer.DB
{
	/// <summary>
	/// Process request relating to Server side queries
	/// </summary>
	internal class StDBQueryManager
	{
		private StDBQueryManager()
		{
			//Class cannot be instantieted
		}

		/// <summary>
		/// Every read and write of this table, and every use of m_rnd, happens inside
		/// lock(m_allqueries).
		/// </summary>
		private static System.Collections.Hashtable m_allqueries = new Hashtable();
		private static Random m_rnd = new Random();

		internal static int Create(StDBConnection connection, string sqlCommand, StDBParam[] pars, long maxRows)
		{
			int handle;
			StDBQuery query;
			query = new StDBQuery(connection);
			query.Fill(sqlCommand, pars, maxRows);
			
			lock(m_allqueries)
			{
				do
				{
					// Next(1, Int32.MaxValue) returns values from 1 to Int32.MaxValue - 1, so a
					// handle is never 0 or negative.
					handle = m_rnd.Next(1, Int32.MaxValue);
				}while(m_allqueries.ContainsKey(handle));
				m_allqueries.Add(handle, query);
			}
			return handle;
		}

		internal static int Create(StDBConnection connection, string tableName, string[] tableColumns, 
			string tableFilter, string tableOrder, StDBParam[] pars, long maxRows)
		{
			int handle;
			StDBQuery query;
			query = new StDBQuery(connection);
			query.Fill(tableName, tableColumns, tableFilter, tableOrder, pars, maxRows);
			
			lock(m_allqueries)
			{
				do
				{
					handle = m_rnd.Next(1, Int32.MaxValue);
				}while(m_allqueries.ContainsKey(handle));
				m_allqueries.Add(handle, query);
			}
			return handle;
		}

		/// <summary>
		/// An unknown handle is ignored. The query is cleared after it leaves the table and outside
		/// the lock.
		/// </summary>
		internal static void Remove(int handle)
		{
			StDBQuery query = null;
			lock(m_allqueries)
			{
				if(m_allqueries.ContainsKey(handle))
				{
					query = (StDBQuery)m_allqueries[handle];
					m_allqueries.Remove(handle);
				}
			}
			if(query != null)
			{
				query.Clear();
			}
		}

		/// <summary>
		/// Returns null for an unknown or removed handle.
		/// </summary>
		internal static StDBQuery GetQuery(int handle)
		{
			lock(m_allqueries)
			{
				if(m_allqueries.ContainsKey(handle))
				{
					return (StDBQuery)m_allqueries[handle];
				}
				else
				{
					// Invalid cursor
					return null;
				}
			}
		}

		/// <summary>
		/// Builds a snapshot sorted by ascending handle. ColCount counts only the visible columns,
		/// because it reads query.Columns.
		/// </summary>
		internal static InfoQuery[] GetQueryList()
		{
			lock(m_allqueries)
			{
				ArrayList connonly = new ArrayList();
				foreach(int key in m_allqueries.Keys)
				{
					connonly.Add(key);
				}
				connonly.Sort();
				InfoQuery[] queries = new InfoQuery[m_allqueries.Count];
				int i=0;
				foreach(int key in connonly)
				{
					StDBQuery query = (StDBQuery)m_allqueries[key];

					queries[i] = new InfoQuery();
					queries[i].ID = key;
					queries[i].SQL = query.SQL;
					queries[i].QueryType = query.QueryType;
					queries[i].RowCount = query.RowCount;
					queries[i].ColCount = query.Columns.Length;
					queries[i].LastActivity = query.LastActivity;
					i++;
				}

				return queries;
			}
		}

	} //class
} //namespace
