/*
 * Holds one value to send to the historian: the target column index, the raw value, its timestamp
 * and its OPC quality.
 */
using System;

namespace Studio.ADOServer.ADO
{
    internal class StWWRegister
    {
        private int m_item;
        private object m_value;
        private DateTime m_timestamp;
        private uint m_quality;

        /// <summary>
        /// Item indexes the owning connection's column arrays, so it must be below that
        /// connection's column count.
        /// </summary>
        public int Item { get => m_item ; set => m_item = value; }
        public object Value { get => m_value; set => m_value = value; }
        public DateTime Timestamp { get => m_timestamp; set => m_timestamp = value; }
        public uint Quality { get => m_quality; set => m_quality = value; }

        internal StWWRegister(int item, object value, DateTime timestamp, uint quality)
        {
            m_item = item;
            m_value = value;
            m_timestamp = timestamp;
            m_quality = quality;
        }
    }
}
