/*
 * Describes one named, typed SQL parameter value and serializes it to and from an StBuffer.
 */
using System;

using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
    /// <summary>
    /// Summary description for StDBParam.
    /// </summary>
    internal class StDBParam
	{
		internal StDBParam( string name, StDBType type, object value )
		{
			m_name = name;
			m_type = type;
			m_value = value;
		}

		internal StDBParam( string name, StDBType type )
		{
			m_name = name;
			m_type = type;
			m_value = null;
		}

		/// <summary>
		/// Starts with a blank name, UNKNOWN type and no value; FromBuffer can fill all three.
		/// </summary>
		internal StDBParam()
		{
			m_name = "";
			m_type = StDBType.UNKNOWN;
			m_value = null;
		}

		//
		// Public properties
		//
		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public StDBType Type
		{
			get
			{
				return m_type;
			}
		}

		public object Value
		{
			get
			{
				return m_value;
			}
		}

		// 
		// Internal methods
		//
		internal void ToBuffer( StBuffer buf )
		{
			// Written as the name, then the type as a single byte, then the value. FromBuffer
			// reads them in the same order, so StDBType values must fit in a byte.
			buf.Add(m_name);
			buf.Add((byte)m_type);
			buf.AddValue(m_value);
		}

		internal void FromBuffer( StBuffer buf )
		{
			m_name = buf.GetString();
			m_type = (StDBType)buf.GetByte();
			m_value = buf.GetValue();
		}

		//
		// Private members
		//
		private string m_name;
		private StDBType m_type;
		private object m_value;
	}
}
