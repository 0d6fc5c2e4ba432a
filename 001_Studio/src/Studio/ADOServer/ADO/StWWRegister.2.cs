/*
 * Carries one value for StWWConnection.AddRegister: Item is the column index into the connection's
 * tag arrays, and Value is converted there to a string or a double. Timestamp is converted to
 * local time, and Quality is sent as the OPC quality.
 */
using System;

namespace Studio.ADOServer.ADO
{
    class StWWRegister
    {
        private int m_item;
        public int Item
        {
            get { return m_item; }
            set { m_item = value; }
        }
        private Object m_value;
        public Object Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
        private DateTime m_timestamp;
        public DateTime Timestamp
        {
            get { return m_timestamp; }
            set { m_timestamp = value; }
        }
        private uint m_quality;
        public uint Quality
        {
            get { return m_quality; }
            set { m_quality = value; }
        }
        internal StWWRegister(int item, Object value, DateTime timestamp, uint quality)
        {
            m_item = item;
            m_value = value;
            m_timestamp = timestamp;
            m_quality = quality;
        }

    }
}
