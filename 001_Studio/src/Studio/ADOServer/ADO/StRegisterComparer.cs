/*
 * Orders records held as object arrays, for sorting through IComparer. When order columns are
 * given, records are compared column by column in that list, and a descending column's result is
 * negated. Otherwise key columns are compared in ascending order. Without keys, every column of
 * the first compared record is used.
 */
using System;
using System.Collections;
using Studio.ADOServer.Miscellaneous;
namespace Studio.ADOServer.ADO
{
	/// <summary>
	/// Used for comparing registers when the ORDER BY clause is not specified.
	/// </summary>
	internal class StRegisterComparer: IComparer
	{
		int[] m_keys;
		int[] m_orderCols;
		bool[] m_ascOrder;
		#region Public Methods

		public StRegisterComparer(int[] keys, int[] orderCols, bool[] ascOrder)
		{
			m_keys = keys;
			m_orderCols = orderCols;
			m_ascOrder = ascOrder;
		}
		int CompareObject(Object x, Object y)
		{
			// Values that are not IComparable are told apart only by Equals: an equal pair gives 0
			// and any other pair gives 1.
			if (x is IComparable)
				return ((IComparable)x).CompareTo(y);
			else
				return x.Equals(y) ? 0 : 1;
		}
		int CompareKeys(Object[] reg1, Object[] reg2)
		{
			if (m_keys == null)
			{
				// This all-columns key list is built from the first compared record and kept for
				// later calls.
				m_keys = new int[reg1.Length];
				for (int i = 0; i < reg1.Length; i++)
					m_keys[i] = i;
			}
			int length = m_keys.Length;
			for (int i = 0; i < length; i++)
			{
				int key = m_keys[i];
				int c = CompareObject(reg1[key], reg2[key]);
				if (c != 0)
					return c;
			}
			return 0;
		}
		int CompareOrder(Object[] reg1, Object[] reg2)
		{
			int length = m_orderCols.Length;
			for (int i = 0; i < length; i++)
			{
				int col = m_orderCols[i];
				int c = CompareObject(reg1[col], reg2[col]);
				if (c != 0)
				{
					// Example: with order columns {2,0} and directions {false,true}, if column 2
					// compares as 1, the result is -1.
					if (m_ascOrder[i])
						return c;
					else
						return c * -1;
				}
			}
			return 0;
		}
		public int Compare(Object x, Object y)
		{
			try
			{
				Object[] reg1 = (Object[])x, reg2 = (Object[])y;
				if (m_orderCols != null)
					return CompareOrder(reg1, reg2);
				else
					return CompareKeys(reg1, reg2);
			}
			catch (Exception e)
			{
				// A failed cast or comparison is logged and the pair is treated as equal, so the
				// sort goes on.
				StDB.Log(LogType.error,
					StResourceMgr.GetString("Error.Compare.Registers") + " [" + e.Message + "]");
			}
			return 0;
		}
		#endregion
	}
}
