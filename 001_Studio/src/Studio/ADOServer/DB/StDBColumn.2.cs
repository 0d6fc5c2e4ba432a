/*
 * Describes one database column: its name, type, maximum size and three boolean properties packed
 * into a single flag byte. It also writes itself to and reads itself from an StBuffer.
 */
using System;
using System.Runtime;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
    internal class StDBColumn
    {
        //
        // Variables
        //
        private string m_name;
        private StDBType m_type;
        /// <summary>
        /// m_flags bits are 0x01 nullable, 0x02 primary key and 0x04 read-only; e.g. a nullable
        /// read-only column holds 0x05.
        /// </summary>
        private int m_maxSize;private byte m_flags;

        /// <summary>
        /// A new column has no flags set, size 0 and type UNKNOWN; the name stays null until it is
        /// assigned.
        /// </summary>
        public StDBColumn()
        {
            m_flags = 0;
            m_maxSize = 0;
            m_type = StDBType.UNKNOWN;
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        public StDBType Type
        {
            get
            {
                return m_type;
            }
            set
            {
                m_type = value;
            }
        }

        public int MaxSize
        {
            get
            {
                return m_maxSize;
            }
            set
            {
                m_maxSize = value;
            }
        }

        public bool IsNullable
        {
            get
            {
                return ((m_flags & 0x01) > 0);
            }
            set
            {
                if (value) {
                    m_flags |= 0x01;
                } else {
                    // Masking with 0xFE clears only the nullable bit and leaves the other flags
                    // unchanged.
                    m_flags &= 0xFE;
                }
            }
        }

        public bool IsPrimaryKey
        {
            get
            {
                return ((m_flags & 0x02) > 0);
            }
            set
            {
                if (value) {
                    m_flags |= 0x02;
                } else {
                    m_flags &= 0xFD;
                }
                
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return ((m_flags & 0x04) > 0);
            }
            set
            {
                if (value) {
                    m_flags |= 0x04;
                } else {
                    m_flags &= 0xFB;
                }
                
            }
        }

        /// <summary>
        /// Writes name, type, maximum size and flags in that order, with type and flags widened to
        /// int.
        /// </summary>
        public void ToBuffer(StBuffer buf)
        {
            buf.AddValue(m_name);
            buf.AddValue((int)m_type);
            buf.AddValue(m_maxSize);
            buf.AddValue((int)m_flags);
        }

        /// <summary>
        /// Reads name, type, size and flags in ToBuffer's order, taking type and flags as single
        /// bytes.
        /// </summary>
        public void FromBuffer(StBuffer buf)
        {
            m_name = buf.GetString();
            m_type = (StDBType)buf.GetByte();
            m_maxSize = (int) buf.GetInt32();
            m_flags = buf.GetByte();
        }
    }
}
