/*
 * An exception for malformed protocol messages that exposes its StErrors value as the integer
 * ErrorCode. Its message is looked up in resources by error kind, and any kind not listed gets an
 * empty message.
 */
using System;

namespace Studio.ADOServer
{
	/// <summary>
	///  This exception is used to respond to protocol errors
	/// </summary>
	internal class StException : ApplicationException
	{
		int error;

		public int ErrorCode
		{
			get { return error; }
		}

		public StException(StErrors error) : base(GetErrorMessage(error))
		{
			this.error = (int)error;
		}

		/// <summary>
		/// Resolved in a static method because the base constructor needs the message before the
		/// constructor body runs.
		/// </summary>
		private static String GetErrorMessage(StErrors error)
		{
			switch (error)
			{
				case StErrors.ProtocolStx:
					return StResourceMgr.GetString("ProtocolStx");
				case StErrors.ProtocolSize:
					return StResourceMgr.GetString("ProtocolSize");
				case StErrors.ProtocolCmd:
					return StResourceMgr.GetString("ProtocolCmd");
				case StErrors.ProtocolCs:
					return StResourceMgr.GetString("ProtocolCmd");
				case StErrors.ProtocolEtx:
					return StResourceMgr.GetString("ProtocolCmd");
				case StErrors.ProtocolDt:
					return StResourceMgr.GetString("ProtocolCmd");
				default:
					return "";
			}
		}
	}
}
