/*
 * Holds one named, typed parameter value for a database command, and copies it into and out of an
 * StBuffer.
 */
using System;
using System.Data;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.DB
{
	internal class StDBParam
	{
		internal StDBParam(string name, StDBType type, object value)
		{
			this.m_name = name;
			this.m_type = type;
			this.m_value = value;
		}

		internal StDBParam(string name, StDBType type)
		{
			this.m_name = name;
			this.m_type = type;
			this.m_value = null;
		}

		/// <summary>
		/// Empty name, UNKNOWN type and null value, ready to be filled by FromBuffer.
		/// </summary>
		internal StDBParam()
		{
			this.m_name = "";
			this.m_type = StDBType.UNKNOWN;
			this.m_value = null;
		}

		public string Name { get { return m_name; } }
		public StDBType Type { get { return m_type; } }
		public object Value { get { return m_value; } }

		/// <summary>
		/// Writes the name, then the type as a single byte, then the value; FromBuffer reads back
		/// in that same order, so the two methods must change together.
		/// </summary>
		internal void ToBuffer(StBuffer buf)
		{
			buf.Add(m_name);
			buf.Add((byte)m_type);
			buf.AddValue(m_value);
		}

		internal void FromBuffer(StBuffer buf)
		{
			m_name = buf.GetString();
			m_type = (StDBType)buf.GetByte();
			m_value = buf.GetValue();
		}

		//********************************** Data

		private string m_name;
		private StDBType m_type;
		private object m_value;

	} //class

} //namespace
