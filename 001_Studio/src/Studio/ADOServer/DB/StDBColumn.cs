/*
 * Describes one table column: its name, StDBType, maximum size, and three boolean attributes
 * packed into one flags byte. ToBuffer writes the fields as tagged values into an StBuffer, and
 * FromBuffer reads name, type, size and flags at the buffer's cursor in that order with the
 * untagged getters.
 */
using System;
using System.Text;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
    class StDBColumn
    {
        //--------------------------------------------------------------
        public	StDBColumn() 
        {
            // A new column has every flag cleared and the UNKNOWN type; the name stays null until
            // it is set.
            m_flags = 0;
            m_maxSize = 0;
            m_type = StDBType.UNKNOWN; 
        }

        //--------------------------------------------------------------
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        //--------------------------------------------------------------
        public StDBType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        //--------------------------------------------------------------
        public int MaxSize
        {
            get { return m_maxSize; }
            set { m_maxSize = value; }
        }

        //--------------------------------------------------------------
        public bool IsNullable
        {
            // Bit 0 is nullable, bit 1 primary key and bit 2 read-only; each setter changes only
            // its own bit and leaves the others alone.
            get { return (m_flags & 0x1) > 0; }
            set
            {
                // Clearing ANDs with 254, the byte with only bit 0 off, so flags of 7 become 6.
                if (value)
                    m_flags |= 0x1;
                else 
                    m_flags &= 254;	// ~( 0x1 ) 
            }
        }

        //--------------------------------------------------------------
        public bool IsPrimaryKey
        {
            get { return (m_flags & 0x2) > 0; }
            set
            {
                if (value)
                    m_flags |= 0x2;
                else 
                    m_flags &= 253;	// ~( 0x2 ) 
            }
        }

        //--------------------------------------------------------------
        public bool IsReadOnly
        {
            get { return (m_flags & 0x4) > 0; }
            set
            {
                if (value)
                    m_flags |= 0x4;
                else 
                    m_flags &= 251;	// ~( 0x4 )
            }
        }

        //--------------------------------------------------------------
        public void ToBuffer(StBuffer buf)
        {
            // The name goes in as a tag-3 string and type, size and flags as tag-1 ints of five
            // bytes each, so one column takes 15 bytes plus its string.
            buf.AddValue(m_name);
            buf.AddValue((int)m_type);
            buf.AddValue(m_maxSize);
            buf.AddValue((int)m_flags);
        }

        //--------------------------------------------------------------
        public void FromBuffer(StBuffer buf)
        {
            // Reads at the cursor, so the cursor must sit at the column's data; type and flags
            // come from single bytes and the size from four bytes.
            m_name		= buf.GetString();
            m_type		= (StDBType)buf.GetByte();	
            m_maxSize	= buf.GetInt32();	
            m_flags		= buf.GetByte();

            return;
        }

        private string		m_name;
        private StDBType	m_type;			// StDBType Enumerator
        private int			m_maxSize;
        private byte		m_flags;		// Bit[0] - Nullable; Bit[1] - PK; Bit[2] - Read Only flags
    }
}
