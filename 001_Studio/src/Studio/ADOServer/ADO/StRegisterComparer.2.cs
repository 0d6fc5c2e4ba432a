/*
 * Orders rows, each an object array of column values, for sorting. When order columns are given,
 * rows are compared column by column, each with its own ascending flag. Otherwise the key columns
 * are compared ascending, and with no keys every column is used from left to right. Any failure is
 * logged and the pair is treated as equal.
 */
using System;
using System.Collections;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.ADO
{
    internal class StRegisterComparer : IComparer
    {
        int[] m_keys;
        int[] m_orderCols;
        bool[] m_ascOrder;

        public StRegisterComparer(int[] keys, int[] orderCols, bool[] ascOrder)
        {
            m_keys = keys;
            m_orderCols = orderCols;
            m_ascOrder = ascOrder;
        }
        int CompareObject(Object x, Object y)
        {
            // Values that are not IComparable only report equal (0) or different (1), never -1.
            if (x is IComparable)
                return ((IComparable)x).CompareTo(y);
            else
            {
                if (!x.Equals(y))
                    return 1;
                else
                    return 0;
            }
        }
        int CompareKeys(Object[] reg1, Object[] reg2)
        {
            if (m_keys == null)
            {
                // With no keys given, the first compared row's width fixes the key list for all
                // later comparisons, e.g. 3 columns give keys 0, 1, 2.
                m_keys = new int[reg1.Length];

                for (int i = 0; i < reg1.Length; i++)
                    m_keys[i] = i;
            }

            int orderCnts = m_keys.Length;

            for (int i = 0; i < orderCnts; i++)
            {
                int key = m_keys[i];

                int result = CompareObject(reg1[key], reg2[key]);

                if (result != 0)
                    return result;
            }

            return 0;
        }
        int CompareOrder(Object[] reg1, Object[] reg2)
        {
            int orderCnts = m_orderCols.Length;

            for (int i = 0; i < orderCnts; i++)
            {
                int col = m_orderCols[i];

                int result = CompareObject(reg1[col], reg2[col]);
                if (result != 0)
                {
                    // m_ascOrder needs an entry for each order column; a descending column flips
                    // the sign, e.g. 5 against 3 gives 1, returned as -1.
                    if (m_ascOrder[i])
                        return result;
                    else
                        return result * -1;
                }
            }

            return 0;
        }
        public int Compare(Object x, Object y)
        {
            try
            {
                Object[] regA = (Object[])x;
                Object[] regB = (Object[])y;

                // order by uses explicit columns
                if (m_orderCols != null)
                    return CompareOrder(regA, regB);
                else
                    return CompareKeys(regA, regB);
            }
            catch (Exception e)
            {
                // Cast errors, out-of-range columns and null values end here; returning 0 lets the
                // sort carry on.
                StDB.Log(LogType.error, StResourceMgr.GetString("Error.Compare.Registers") + " [" + e.Message + "]");
            }

            // for query error this is also returned
            return 0;
        }
    } // end of StRegisterComparer
}
