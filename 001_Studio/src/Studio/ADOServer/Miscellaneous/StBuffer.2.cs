using System;
using System.Windows;

namespace Studio.ADOServer.Miscellaneous
{
	/// <summary>
	/// A class to create buffers that can be written into/read from,
	/// to transfer information over sockets
	/// </summary>
	public class StBuffer
	{
		public StBuffer()
		{}

        public double MilliSecondPrecision
        {
            get
            {
                return m_dMilliSecondPrecision;
            }

            set
            {
                m_dMilliSecondPrecision = value;
            }
        }
		
		public int Length
		{
			get { return m_nUsedSize; }
		}

		public byte[] Data
		{
			get { return m_Buffer; }
		}

		public void Reset()
		{
			m_nUsedSize = 0;
			m_nPos = 0;
		}

		public void SetPos(int pos)
		{
			m_nPos = pos;
		}

		public void EnsureCapacity(int newSize)
		{
			if (newSize <= m_nBufferLen)
				return;

			byte[] tmp = m_Buffer;
			m_Buffer = new byte[Math.Max(newSize, m_nBufferLen*2)];
			Array.Copy(tmp, 0, m_Buffer, 0, m_nBufferLen);

			m_nBufferLen = m_Buffer.Length;
		}

		public void Add(byte data)
		{
			EnsureCapacity(m_nUsedSize + 1);

			m_Buffer[m_nUsedSize++] = data;
		}

		public void Add(short data)
		{
			EnsureCapacity(m_nUsedSize + 2);

			byte[] sBytes = BitConverter.GetBytes(data);
			Array.Copy(sBytes, 0, m_Buffer, m_nUsedSize, 2);
			m_nUsedSize+=2;
		}

		public void Add(char data)
		{
			EnsureCapacity(m_nUsedSize + 2);

			byte[] sBytes = BitConverter.GetBytes(data);
			Array.Copy(sBytes, 0, m_Buffer, m_nUsedSize, 2);
			m_nUsedSize+=2;
		}

		public void Add(byte[] data, int bytes)
		{
			EnsureCapacity(m_nUsedSize + bytes);

			Array.Copy(data, 0, m_Buffer, m_nUsedSize, bytes);
			m_nUsedSize += bytes;
		}
                
		public void Add(bool data)
		{
			EnsureCapacity(m_nUsedSize + 1);

			m_Buffer[m_nUsedSize++] = (byte)(data?1:0);
		}

		public void AddValue(bool data)
		{
			Add((byte)0);
			Add(data);
		}

        public void AddValue(object data)
        {
            if (data == null)
            {
                Add((byte)6);
            }
            else if (data is int)
            {
                AddValue((int)data);
            }
            else if (data is Double)
            {
                AddValue((Double)data);
            }
            else if (data is DateTime)
            {
                AddValue((DateTime)data);
            }
            else if (data is TimeSpan)
            {
                AddValue((TimeSpan)data);
            }
            else if (data is bool)
            {
                AddValue((bool)data);
            }
            else if (data is short || data is int || data is long || data is IntPtr)
            {
                AddValue(Convert.ToInt32(data));
            }
            else if (data is float)
            {
                AddValue(Convert.ToDouble(data));
            }
            else
            {
                AddValue(data.ToString());
            }
        }

		public void SetAt(int pos, int data)
		{
			ValidateIndex(pos);

			byte[] sBytes = BitConverter.GetBytes(data);
			Array.Copy(sBytes, 0, m_Buffer, pos, 4);
		}

		public void SetValueAt(int pos, int data)
		{
			if (pos >= m_nUsedSize) return;

			int nOldPos = m_nUsedSize;
			m_nUsedSize = pos;
			AddValue(data);
			m_nUsedSize = nOldPos;
		}

		public void Add(int data)
		{
			EnsureCapacity(m_nUsedSize + 4);

			int pos = m_nUsedSize;
			m_nUsedSize+=4;

			SetAt(pos, data);
		}

		public void AddValue(int data)
		{
			Add((byte)1);
			Add(data);
		}

		public void Add(double data)
		{
			EnsureCapacity(m_nUsedSize + 8);

			byte[] sBytes = BitConverter.GetBytes(data);
			Array.Copy(sBytes, 0, m_Buffer, m_nUsedSize, 8);
			m_nUsedSize+=8;
		}

		public void Add(DateTime dt)
		{
			Add((short)dt.Year);
			Add((byte)dt.Month);
			Add((byte)dt.Day);
			Add((byte)dt.Hour);
			Add((byte)dt.Minute);
			Add((byte)dt.Second);
			Add((short)dt.Millisecond);
		}

		public void AddValue(DateTime dt)
		{
			Add((byte)5);
			Add(dt);
		}

		public void Add(TimeSpan ts)
		{
			Add((short)16383);
			Add((byte)255);
			Add((byte)255);
			Add((byte)ts.Hours);
			Add((byte)ts.Minutes);
			Add((byte)ts.Seconds);
			Add((short)ts.Milliseconds);
		}

		public void AddValue(TimeSpan ts)
		{
			Add((byte)5);
			Add(ts);
		}

		public void AddValue(double data)
		{
			Add((byte)2);
			Add(data);
		}

		public void Add(string data)
		{
			char[] chars = data.ToCharArray();

			int nLen = (ushort)chars.Length;
			EnsureCapacity(nLen * 2);

			Add((short)nLen);

			for(int n=0;n<nLen;n++)
			{
				Add(chars[n]);
			}
		}

		public void AddValue(string data)
		{
			Add((byte)3);
			Add(data);
		}

		/// <summary>
		/// Ensures an index is valid, meaning that the buffer
		/// has at least index+1 elements
		/// </summary>
		/// <param name="index">Index to be checked</param>
		private void ValidateIndex(int index)
		{
			if (index >= m_nUsedSize)
			{
				throw new Exception(StResourceMgr.GetString("MyBuffer.Invalid.Index") + " " + index);
			}
		}

		private void IncrementPos(int index, int increment)
		{
			if (index < 0) m_nPos+=increment;
		}

		/// <summary>
		/// Ensures an element count is not negative and does not exceed
		/// the number of bytes left to read (each value takes at least one byte)
		/// </summary>
		/// <param name="values">Number of values to be read</param>
		private void ValidateCount(int values)
		{
			if (values < 0 || values > m_nUsedSize - m_nPos)
			{
				throw new Exception(StResourceMgr.GetString("MyBuffer.Invalid.Index") + " " + values);
			}
		}

		private int GetIndex(int index)
		{
			// if < 0, then use the internal position
			// otherwise use the value given
			int n = (index < 0)?m_nPos:index;
			ValidateIndex(n);
			return n;
		}

		public int GetInt32(int index)
		{
			int n = GetIndex(index);

			int ret = BitConverter.ToInt32(m_Buffer, n);	
			IncrementPos(index, 4);
			return ret;
		}

		public int GetInt32()
		{
			return GetInt32(-1);
		}

		public char GetChar(int index)
		{
			int n = GetIndex(index);
			char ret = BitConverter.ToChar(m_Buffer, n);
			IncrementPos(index, 2);
			return ret;
		}

		public char GetChar()
		{
			return GetChar(-1);
		}

		public short GetInt16(int index)
		{
			int n = GetIndex(index);
			short ret = BitConverter.ToInt16(m_Buffer, n);
			IncrementPos(index, 2);
			return ret;
		}

		public short GetInt16()
		{
			return GetInt16(-1);
		}

		public ushort GetUInt16(int index)
		{
			int n = GetIndex(index);
			ushort ret = BitConverter.ToUInt16(m_Buffer, n);
			IncrementPos(index, 2);
			return ret;
		}

		public ushort GetUInt16()
		{
			return GetUInt16(-1);
		}

		public byte GetByte(int index)
		{
			int n = GetIndex(index);
			byte ret = m_Buffer[n];
			IncrementPos(index, 1);
			return ret;
		}

		public byte GetByte()
		{
			return GetByte(-1);
		}

		public string GetString()
		{
			ushort len = GetUInt16();
			char[] chars = new char[len];
			for(int n=0;n<len;n++)
			{
				chars[n] = GetChar();
			}

			return new string(chars);
		}

		public object GetTimeStamp()
		{
			short nYear = GetInt16();
			byte nMonth = GetByte();
			byte nDay = GetByte();
			byte nHour = GetByte();
			byte nMinute = GetByte();
			byte nSecond = GetByte();
			short nMilli = GetInt16();

			// check the millisecond precision
			if (m_dMilliSecondPrecision < 1 || m_dMilliSecondPrecision >= 1000)
			{
				nMilli = 0;
			}
			else if (m_dMilliSecondPrecision != 1)
			{
				// round the number with the required precision
				nMilli = (short)(Math.Round(nMilli / m_dMilliSecondPrecision) * m_dMilliSecondPrecision);
				if (nMilli < 0)
				{
					nMilli = 0;
				}
				else if (nMilli > 1000)
				{
					nMilli = 1000;
				}
			}

			if (nYear == 16383)
			{
				// It's a timespan
				return new TimeSpan(0, nHour, nMinute, nSecond, nMilli);
			}
			else if (nYear == 16382)
			{
				// its a null date/time object
				return null;
			}
			else
			{
				DateTime dt = new DateTime(nYear, nMonth, nDay, nHour, nMinute, nSecond);

                if (nMilli == 1000)
                {
                    dt = dt.AddSeconds(1.0);
                }
                else if (nMilli > 0)
                {
				    dt = dt.AddMilliseconds(nMilli);
                }
                
                return dt;
			}
		}

		public double GetReal(int index)
		{
			int n = GetIndex(index);

			double ret = BitConverter.ToDouble(m_Buffer, n);	
			IncrementPos(index, 8);
			return ret;
		}

		public double GetReal()
		{
			return GetReal(-1);
		}

		public object GetValue(int index)
		{
			int nLastPosRead = m_nPos;
			
			m_nPos = GetIndex(index);

			object ret = null;

			// Read the type
			switch(GetByte())
			{
				case 0:
					ret = (GetByte() != 0);
					break;
				case 1:
					ret = GetInt32();
					break;
				case 3:
					ret = GetString();
					break;
				case 5:
					ret = GetTimeStamp();
					break;
				case 2:
					ret = GetReal();
					break;
                case 6:
                    ret = DBNull.Value;
                    break;
				default:
                    SetPos(nLastPosRead);
					return null;
			} // switch

			// Restore the last read position if -1 was passed
			if (index != -1)
			{
				SetPos(nLastPosRead);
			}

			return ret;
		}

		public object GetValue()
		{
			return GetValue(-1);
		}

		public int[] GetIntArray()
		{
			return GetIntArray(-1);
		}

		public int[] GetIntArray(int values)
		{
			if (values == -1)
			{
				// get the number of values first
				values = (int)GetValue();
			}

			ValidateCount(values);

			// read in all of the values
			int[] n = new int[values];
			for(int i=0;i<values;i++)
			{
				n[i] = (int)GetValue();
			}

			return n;
		}

		public string[] GetStringArray()
		{
			return GetStringArray(-1);
		}

		public string[] GetStringArray(int values)
		{
			if (values == -1)
			{
				// get the number of values first
				values = (int)GetValue();
			}

			ValidateCount(values);

			// read in all of the values
			string[] s = new string[values];
			for(int i=0;i<values;i++)
			{
				s[i] = (string)GetValue();
			}

			return s;
		}

		public object[] GetArray()
		{
			return GetArray(-1);
		}

		public object[] GetArray(int values)
		{
			if (values == -1)
			{
				// get the number of values first
				values = (int)GetValue();
			}

			ValidateCount(values);

			// read in all of the values
			object[] o = new object[values];
			for(int i=0;i<values;i++)
			{
				o[i] = GetValue();
			}

			return o;
		}

		public double[] GetRealArray(int values)
		{
			if (values == -1)
			{
				// get the number of values first
				values = (int)GetValue();
			}

			ValidateCount(values);

			// read in all of the values
			double[] r = new double[values];
			for(int i=0;i<values;i++)
			{
				r[i] = (double)GetValue();
			}

			return r;
		}


		private const int INITIAL_BUFFER_SIZE = 2048;

		// The memory from 0 to m_nUsedSize is considered
		// to be in use. The memory from  m_nUsedSize to
		// m_Buffer.Length is not used, but is considered "available"
		// so that it doesn't have to be reallocated after each
		// add
		private int m_nUsedSize;
        private byte[] m_Buffer = new byte[INITIAL_BUFFER_SIZE];
        private int m_nBufferLen = INITIAL_BUFFER_SIZE;

		// the position where a read has last occured
		private int m_nPos = 0;

        // milli-seconds precision
        private double m_dMilliSecondPrecision = 1.0;
    }
}
