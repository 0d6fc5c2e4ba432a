/*
 * Serializes values into a growable byte array and reads them back through a shared cursor.
 * Writers append at m_nUsedSize, which grows with each Add apart from Reset and the temporary
 * rewind inside SetValueAt. Readers take either an explicit index or, given a negative one, read
 * at m_nPos and advance it. The AddValue family puts a one-byte type tag before each value (0
 * bool, 1 int, 2 double, 3 string, 5 timestamp, 6 null), GetValue switches on that tag, and the
 * array readers are built on GetValue. Every read is bounds-checked against the used length, not
 * the allocated size, and a bad position throws with a resource-text message.
 */
using System;
using System.Text;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.Miscellaneous
{
    /// <summary>
    ///  Class encapsulating internal buffer for reading/Writing data from streams
    /// </summary>
    /// 
    public class StBuffer
    {
        // the initial size of the buffer to create
        private const int INITIAL_BUFFER_SIZE = 2048;    // 2k

        // the actual buffer
        private byte[] m_Buffer = new byte[INITIAL_BUFFER_SIZE];

        // the size of the buffer in increments
        private int m_nBufferLen = INITIAL_BUFFER_SIZE;

        /// <summary>
        /// Count of bytes written so far; valid data is Data[0..Length), and every read is checked
        /// against this value rather than the array size.
        /// </summary>
        private int m_nUsedSize = 0;

        /// <summary>
        /// Read cursor used by the parameterless getters; Reset and SetPos move it, and reads given
        /// an explicit index leave it unchanged.
        /// </summary>
        private int m_nPos = 0;

        /// <summary>
        /// Rounding step for milliseconds in GetTimeStamp; 1 keeps milliseconds as stored, and
        /// values below 1 or at 1000 and above drop them.
        /// </summary>
        private double m_dMilliSecondPrecision = 1.0;

        public StBuffer()                      // default constructor
        {
        }
        public double MilliSecondPrecision
        {
            get { return m_dMilliSecondPrecision; }
            set { m_dMilliSecondPrecision = value; }
        }
        /// <summary>
        /// Returns the number of bytes currently contained in the buffer
        /// </summary>
        public int Length
        {
            get { return m_nUsedSize; }
        }

        /// <summary>
        /// Returns the actual internal buffer of this object. Be sure not
        /// to use the buffer beyong the Length value returned by this class
        /// </summary>
        public byte[] Data
        {
            // The field itself is returned, so writes through it change the buffer, and a later
            // growth in EnsureCapacity swaps in a new array that an earlier reference no longer
            // sees.
            get { return m_Buffer; }
        }


        public void Reset()
        {
            // The array and its old bytes are kept; only the write length and the read cursor go
            // back to zero, so the next Add overwrites from the start.
            m_nUsedSize = 0;
            m_nPos = 0;
        }

        /// <summary>
        /// Sets a point in the buffer where reads can start
        /// </summary>
        /// <param name="pos"></param>
        public void SetPos(int pos)
        {
            // No range check is made here; a cursor out of range is caught by ValidateIndex on the
            // next read.
            m_nPos = pos;
        }

        /// <summary>
        ///  Ensures that the buffer has sufficient room for the Length specified
        /// </summary>
        /// <param name="newSize"></param>
        public void EnsureCapacity(int newSize)
        {
            // Growth at least doubles: from 2048, a request for 2100 allocates 4096, while a
            // request for 10000 allocates 10000.
            if (newSize <= m_nBufferLen)
                return;

            // allocate another buffer
            byte[] oldBuf = m_Buffer;
            m_Buffer = new byte[Math.Max(newSize, m_nBufferLen * 2)];

            // All m_nBufferLen old bytes are copied, including any past the used length, then the
            // length field follows the new array.
            Array.Copy(oldBuf, 0, m_Buffer, 0, m_nBufferLen);
            m_nBufferLen = m_Buffer.Length;
        }

        /// <summary>
        /// Adds a byte for Writing to the buffer 
        /// </summary>
        /// <param name="data"></param>
        public void Add(byte data)
        {
            EnsureCapacity(m_nUsedSize + 1);
            // append the byte to the end of the buffer
            m_Buffer[m_nUsedSize] = data;

            m_nUsedSize++;
        }

        /// <summary>
        /// Inserts a short for Writing to the buffer 
        /// </summary>
        /// <param name="data"></param>
        public void Add(short data)
        {
            EnsureCapacity(m_nUsedSize + 2);
            // BitConverter gives the bytes in the machine's byte order, little-endian on x86 and
            // x64, and the getters read them back the same way.
            byte[] lpData = BitConverter.GetBytes(data);
            Array.Copy(lpData, 0, m_Buffer, m_nUsedSize, 2);
            m_nUsedSize += 2;
        }

        /// <summary>
        /// Inserts a character for Writing to the buffer 
        /// </summary>
        /// <param name="data"></param>
        public void Add(char data)
        {
            EnsureCapacity(m_nUsedSize + 2);
            // A char is written as its two UTF-16 bytes, which GetChar reads back.
            byte[] lpData = BitConverter.GetBytes(data);
            Array.Copy(lpData, 0, m_Buffer, m_nUsedSize, 2);
            m_nUsedSize += 2;
        }

        /// <summary>
        /// Copies the first bytes entries of data with no length prefix, so whoever reads them has
        /// to know the count.
        /// </summary>
        public void Add(byte[] data, int bytes)
        {
            EnsureCapacity(m_nUsedSize + bytes);
            Array.Copy(data, 0, m_Buffer, m_nUsedSize, bytes);
            m_nUsedSize += bytes;
        }

        /// <summary>
        ///  Inserts a boolean into the buffer
        /// </summary>
        /// <param name="data"></param>
        /// 
        public void Add(bool data)
        {
            EnsureCapacity(m_nUsedSize + 1);

            byte value = (byte)(data ? 1 : 0);

            // append the byte to the end of the buffer
            m_Buffer[m_nUsedSize] = value;

            m_nUsedSize++;
        }

        /// <summary>
        /// Adds a typed Boolean to the buffer 
        /// </summary>
        /// <param name="data"></param>
        /// <remarks>See GetValue</remarks>
        public void AddValue(bool data)
        {
            // Tag 0 marks a boolean; GetValue reads the byte that follows and treats any non-zero
            // value as true.
            Add(Constants.TYPE_BOOL);
            Add(data);
        }

        /// <summary>
        /// Adds an untyped value to the buffer. Supports by serializing
        /// to string
        /// </summary>
        /// <param name="data"></param>
        /// <remarks>See GetValue</remarks>
        public void AddValue(object data)
        {
            if (data == null || data is DBNull)
            {
                // Null and DBNull are written as the bare tag 6 with no payload, and GetValue turns
                // it into DBNull.Value rather than null.
                Add(Constants.TYPE_NULL);
            }
            else if (data is int)
                AddValue((int)data);
            else if (data is double)
                AddValue((double)data);
            else if (data is DateTime)
                AddValue((DateTime)data);
            else if (data is TimeSpan)
                AddValue((TimeSpan)data);
            else if (data is bool)
                AddValue((bool)data);
            else if (data is System.Int16 || data is System.Int32 || data is System.Int64 || data is System.IntPtr)
                AddValue(Convert.ToInt32(data));
            else if (data is System.Single)
                AddValue(Convert.ToDouble(data));
            else
                AddValue(data.ToString());
        }

        /// <summary>
        /// Sets a particular integer value at a given index
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="data"></param>
        public void SetAt(int pos, int data)
        {
            // Only the first byte of the target is bounds-checked; Add(int) raises m_nUsedSize
            // before calling, so all four bytes then lie inside the used length.
            ValidateIndex(pos);
            byte[] lpData = BitConverter.GetBytes(data);

            Array.Copy(lpData, 0, m_Buffer, pos, 4);
        }

        /// <summary>
        /// Sets a particular value at a given index
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="data"></param>
        public void SetValueAt(int pos, int data)
        {
            // A position at or past the used length is ignored without error.
            if (pos >= m_nUsedSize)
                return;

            // Rewinds the write length to pos so AddValue writes its tag and four bytes over
            // existing data, then restores it; with Length 20 and pos 10, bytes 10 to 14 are
            // replaced and Length stays 20.
            int nCurPos = m_nUsedSize;
            m_nUsedSize = pos;
            AddValue(data);
            m_nUsedSize = nCurPos;
        }

        /// <summary>
        /// Adds an integer to the buffer
        /// </summary>
        /// <param name="data"></param>
        public void Add(int data)
        {
            EnsureCapacity(m_nUsedSize + 4);
            int off = m_nUsedSize;
            // The length is raised before SetAt so its index check accepts the new offset.
            m_nUsedSize += 4;
            SetAt(off, data);
        }

        /// <summary>
        /// Adds an integer value along with the indicator in the buffer
        /// </summary>
        /// <param name="data"></param>
        public void AddValue(int data)
        {
            // Five bytes per tagged int: tag 1, then the four-byte value.
            Add(Constants.TYPE_INTEGER);
            Add(data);
        }

        /// <summary>
        /// Writes a float or decimal to the buffer
        /// </summary>
        /// <param name="data"></param>
        public void Add(double data)
        {
            EnsureCapacity(m_nUsedSize + 8);
            byte[] lpData = BitConverter.GetBytes(data);
            Array.Copy(lpData, 0, m_Buffer, m_nUsedSize, 8);
            m_nUsedSize += 8;
        }

        /// <summary>
        /// Stores a DateTime structure to the buffer
        /// </summary>
        /// <param name="dt"></param>
        public void Add(DateTime dt)
        {
            // Nine bytes: a two-byte year, single bytes for month, day, hour, minute and second,
            // then a two-byte millisecond count, read back by GetTimeStamp in the same order.
            Add((Int16)dt.Year);
            Add((byte)dt.Month);
            Add((byte)dt.Day);
            Add((byte)dt.Hour);
            Add((byte)dt.Minute);
            Add((byte)dt.Second);
            Add((Int16)dt.Millisecond);
        }

        /// <summary>
        /// Adds a DateTime type indicator  and a DateTime
        /// </summary>
        /// <param name="dt"></param>
        public void AddValue(DateTime dt)
        {
            // DateTime and TimeSpan share tag 5; the year field written by Add decides which of
            // the two GetTimeStamp rebuilds.
            Add(Constants.TYPE_TIMESTAMP);
            Add(dt);
        }

        /// <summary>
        /// Stores a TimeSpan structure into the buffer
        /// </summary>
        /// <param name="ts"></param>
        public void Add(TimeSpan ts)
        {
            // Year 16383 is the marker GetTimeStamp uses to recognize a TimeSpan; month and day
            // hold 255 fillers, and only the Hours through Milliseconds components are stored.
            Add((Int16)16383);
            Add((byte)255);
            Add((byte)255);
            Add((byte)ts.Hours);
            Add((byte)ts.Minutes);
            Add((byte)ts.Seconds);
            Add((Int16)ts.Milliseconds);
        }

        /// <summary>
        /// Adds a TimeSpan type indicato and a TimeSpan
        /// </summary>
        /// <param name="ts"></param>
        public void AddValue(TimeSpan ts)
        {
            Add(Constants.TYPE_TIMESTAMP);
            Add(ts);
        }

        /// <summary>
        /// Ads a double type indicator and a double to the buffer
        /// </summary>
        /// <param name="data"></param>
        public void AddValue(double data)
        {
            // Nine bytes: tag 2, then the eight-byte double.
            Add(Constants.TYPE_REAL);
            Add(data);
        }

        /// <summary>
        /// Writes a string to the buffer
        /// </summary>
        /// <param name="data"></param>
        public void Add(string data)
        {
            // Layout is a two-byte length followed by two bytes per UTF-16 unit; "abc" becomes 3,
            // then six bytes of characters, eight bytes in all.
            char[] arr = data.ToCharArray();
            int len = (UInt16)arr.Length;
            EnsureCapacity(len * 2);
            // The length is written as Int16 and read back by GetString as UInt16.
            Add((Int16)len);
            for (int i = 0; i < len; i++)
                Add(arr[i]);
        }

        /// <summary>
        /// Adds a string indicaotr and a string to the buffer
        /// </summary>
        /// <param name="data"></param>
        public void AddValue(string data)
        {
            // Tag 3 marks a string; GetValue hands what follows to GetString.
            Add(Constants.TYPE_STRING);
            Add(data);
        }
        private void ValidateIndex(int index)
        {
            ValidateIndex(index, 1);
        }
        private void ValidateIndex(int index, int size)
        {
            // The whole span of size bytes must lie inside the used length: with Length 10, index
            // 8 and size 4 fails because only two bytes remain.
            if (index < 0 || index >= m_nUsedSize || size > m_nUsedSize - index)
            {
                throw new Exception(StResourceMgr.GetString("MyBuffer.Invalid.Index") + " " + index);
            }
        }
        /// <summary>
        /// Rejects a negative count, or one larger than the bytes left after the cursor, before an
        /// array of that size is allocated; a count of 0 passes even at the very end.
        /// </summary>
        private void ValidateCount(int count)
        {
            // every value read from the buffer takes at least one byte
            if (count < 0 || (count > 0 && count > m_nUsedSize - m_nPos))
            {
                throw new Exception(StResourceMgr.GetString("MyBuffer.Invalid.Index") + " " + count);
            }
        }
        private void IncrementPos(int index, int increment)
        {
            // Only cursor reads, with a negative index, advance m_nPos; reads at an explicit index
            // leave it where it was.
            if (index < 0)
                m_nPos += increment;
        }
        private int GetIndex(int index)
        {
            return GetIndex(index, 1);
        }
        private int GetIndex(int index, int size)
        {
            // Any negative index selects the cursor, so -1 and -5 both read at m_nPos.
            int nIndex = (index < 0) ? m_nPos : index;
            ValidateIndex(nIndex, size);
            return nIndex;
        }
        /// <summary>
        /// Returns an integer value from a buffer at a specific index
        /// If no index is specified, the next value of the current
        /// read position is read in
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public int GetInt32(int index)
        {
            // All four bytes are validated before BitConverter reads them, so a read past Length
            // throws the resource message instead of returning old array bytes.
            int nIndex = GetIndex(index, 4);
            int nRet = BitConverter.ToInt32(m_Buffer, nIndex);
            IncrementPos(index, 4);
            return nRet;
        }

        /// <summary>
        /// Returns an integer value from a buffer at a specific index
        /// If no index is specified, the next value of the current
        /// read position is read in
        /// </summary>
        /// <returns></returns>
        public int GetInt32()
        {
            return GetInt32(-1);
        }

        /// <summary>
        /// Returns a character value from a buffer at a specific index
        /// If no index is specified, the next value of the current
        /// read position is read in
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public char GetChar(int index)
        {
            int nIndex = GetIndex(index, 2);
            char chRet = BitConverter.ToChar(m_Buffer, nIndex);
            IncrementPos(index, 2);
            return chRet;
        }

        /// <summary>
        /// Returns a character value from a buffer at a specific index
        /// </summary>
        /// <returns></returns>
        public char GetChar()
        {
            return GetChar(-1);
        }

        /// <summary>
        /// Returns a short value from a buffer at a specific index
        /// If no index is specified, the next value of the current
        /// read position is read in
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public Int16 GetInt16(int index)
        {
            int nIndex = GetIndex(index, 2);
            Int16 nRet = BitConverter.ToInt16(m_Buffer, nIndex);
            IncrementPos(index, 2);
            return nRet;
        }

        /// <summary>
        /// Returns a short value from a buffer at a specific index
        /// </summary>
        /// <returns></returns>
        public Int16 GetInt16()
        {
            return GetInt16(-1);
        }

        /// <summary>
        /// Unsigned twin of GetInt16, which lets a string length prefix reach 65535.
        /// </summary>
        public UInt16 GetUInt16(int index)
        {
            int nIndex = GetIndex(index, 2);
            UInt16 nRet = BitConverter.ToUInt16(m_Buffer, nIndex);
            IncrementPos(index, 2);
            return nRet;
        }
        public UInt16 GetUInt16()
        {
            return GetUInt16(-1);
        }
        /// <summary>
        /// Returns a byte value from a buffer at a specific index
        /// If no index is specified, the next value of the current
        /// read position is read in
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public byte GetByte(int index)
        {
            int nIndex = GetIndex(index);
            byte bRet = m_Buffer[nIndex];
            IncrementPos(index, 1);
            return bRet;
        }

        /// <summary>
        /// Returns a byte value from a buffer at a specific index
        /// </summary>
        /// <returns></returns>
        public byte GetByte()
        {
            return GetByte(-1);
        }

        /// <summary>
        /// Reads a string from the buffer
        /// </summary>
        /// <returns></returns>
        public string GetString()
        {
            // The length is read unsigned, so every prefix counts as zero or more characters,
            // never a negative count.
            int len = GetUInt16();
            // Checked against the bytes remaining before the array is allocated; each character
            // then advances the cursor by two.
            ValidateCount(len);
            char[] outarr = new char[len];
            for (int i = 0; i < len; i++)
            {
                outarr[i] = GetChar();
            }
            return new string(outarr);
        }

        /// <summary>
        /// Returns a timestamp, either a DateTime or a TimeSpan, from the buffer
        /// </summary>
        /// <returns></returns>
        public object GetTimeStamp()
        {
            // Reads the nine-byte layout written by Add(DateTime) or Add(TimeSpan) at the cursor,
            // always advancing it by nine.
            Int16 year = GetInt16();
            byte month = GetByte();
            byte day = GetByte();
            byte hour = GetByte();
            byte minute = GetByte();
            byte sec = GetByte();
            Int16 ms = GetInt16();
            // A precision below 1 or of 1000 and above clears the milliseconds.
            if (m_dMilliSecondPrecision < 1 || m_dMilliSecondPrecision >= 1000)
                ms = 0;
            else if (m_dMilliSecondPrecision != 1)
            {
                // Rounds to the nearest multiple of the precision: with precision 10, 347 ms
                // becomes round(34.7) * 10 = 350; the result is then kept within 0 to 1000.
                ms = (Int16)(Math.Round(ms / m_dMilliSecondPrecision) * m_dMilliSecondPrecision);
                if (ms < 0)
                    ms = 0;
                else if (ms > 1000)
                    ms = 1000;
            }

            // determine what kind of data we have
            if (year == 16383)
            {
                // this is a timespan
                TimeSpan ts = new TimeSpan(0, hour, minute, sec, ms);
                // The day count is always zero here; a millisecond value of 1000 left by rounding
                // is accepted by this constructor and adds one second.
                return ts;
            }
            else if (year == 16382)
            {
                // null
                return null;
            }
            else
            {
                // Any year other than the markers 16383 (span) and 16382 (null) must form a valid
                // date or this throws; seconds are built first because a rounded 1000 ms is out of
                // range for the constructor, so 12:00:59 with 1000 ms reads as 12:01:00.
                DateTime dt = new DateTime(year, month, day, hour, minute, sec);
                if (ms == 1000)
                    dt = dt.AddSeconds(1);
                else if (ms > 0)
                    dt = dt.AddMilliseconds(ms);
                return dt;
            }
        }

        /// <summary>
        /// Returns a double value from a buffer at a specific index
        /// If no index is specified, the next value of the current
        /// read position is read in
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public double GetReal(int index)
        {
            int nIndex = GetIndex(index, 8);
            double dRet = BitConverter.ToDouble(m_Buffer, nIndex);
            IncrementPos(index, 8);
            return dRet;
        }

        /// <summary>
        /// Returns a double value from a buffer at a specific index
        /// </summary>
        /// <returns></returns>
        public double GetReal()
        {
            return GetReal(-1);
        }

        /// <summary>
        /// Returns an untyped object from a buffer at a specific index
        /// If no index is specified, the next value of the current
        /// read position is read in
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public object GetValue(int index)
        {
            // The cursor is saved so that explicit-index reads and unknown tags can put it back
            // afterwards.
            int nCurrentPos = m_nPos;
            // The cursor is moved to the value's start because the typed getters below are all
            // cursor-based and read its payload from there.
            m_nPos = GetIndex(index);
            object retVal = null;
            byte type = GetByte();
            switch (type)
            {
                case Constants.TYPE_BOOL:
                    retVal = GetByte() != 0;
                    break;
                case Constants.TYPE_INTEGER:
                    retVal = GetInt32();
                    break;
                case Constants.TYPE_STRING:
                    retVal = GetString();
                    break;
                case Constants.TYPE_TIMESTAMP:
                    retVal = GetTimeStamp();
                    break;
                case Constants.TYPE_REAL:
                    retVal = GetReal();
                    break;
                case Constants.TYPE_NULL:
                    retVal = DBNull.Value;
                    break;
                // An unknown tag restores the cursor and returns null, so even a cursor read does
                // not consume the tag byte.
                default:
                    {
                        SetPos(nCurrentPos);
                        return null;
                    }
            }
            // Only index -1 leaves the cursor after the value; any other index, including other
            // negative ones, restores it.
            if (index != -1)
                SetPos(nCurrentPos);

            return retVal;
        }

        /// <summary>
        /// Returns an untyped object from a buffer at a specific index
        /// </summary>
        /// <returns></returns>
        public object GetValue()
        {
            return GetValue(-1);
        }

        /// <summary>
        /// Reads an integer array from the buffer at the current index
        /// </summary>
        /// <returns>An array of integers</returns>
        public int[] GetIntArray()
        {
            return GetIntArray(-1);
        }

        /// <summary>
        /// Reads an integer array from the buffer at a given index
        /// </summary>
        /// <param name="values">If -1, the size is read from the
        /// buffer, otherwise it is used</param>
        /// <returns></returns>
        public int[] GetIntArray(int values)
        {
            // With -1 the count is itself a tagged value read at the cursor; a count stored under
            // any tag other than 1 makes the unboxing cast throw.
            if (values == -1)
                values = (int)GetValue();
            ValidateCount(values);
            int[] arr = new int[values];
            for (int i = 0; i < values; i++)
                arr[i] = (int)GetValue();
            return arr;
        }

        /// <summary>
        /// Reads a string array from the buffer at the current index
        /// </summary>
        /// <returns>An array of strings</returns>
        public string[] GetStringArray()
        {
            return GetStringArray(-1);
        }

        /// <summary>
        /// Reads a string array from the buffer at a given index
        /// </summary>
        /// <param name="values">If -1, the size is read from the
        /// buffer, otherwise it is used</param>
        /// <returns></returns>
        public string[] GetStringArray(int values)
        {
            if (values == -1)
                values = (int)GetValue();
            ValidateCount(values);
            string[] arr = new string[values];
            for (int i = 0; i < values; i++)
                arr[i] = (string)GetValue();
            return arr;
        }

        /// <summary>
        /// Reads an array of objects from the buffer at the current index
        /// </summary>
        /// <returns>An array of strings</returns>
        public object[] GetArray()
        {
            return GetArray(-1);
        }

        /// <summary>
        /// Reads an array of objects from the buffer at a given index
        /// </summary>
        /// <param name="values">If -1, the size is read from the
        /// buffer, otherwise it is used</param>
        /// <returns></returns>
        public object[] GetArray(int values)
        {
            if (values == -1)
                values = (int)GetValue();
            ValidateCount(values);
            object[] arr = new object[values];
            for (int i = 0; i < values; i++)
                arr[i] = GetValue();
            return arr;
        }

        /// <summary>
        /// Reads a double array from the buffer
        /// </summary>
        /// <param name="values">If -1, the size is read from the
        /// buffer, otherwise it is used</param>
        /// <returns></returns>
        public double[] GetRealArray(int values)
        {
            if (values == -1)
                values = (int)GetValue();
            ValidateCount(values);
            double[] arr = new double[values];
            for (int i = 0; i < values; i++)
                arr[i] = (double)GetValue();
            return arr;
        }
    }
}
