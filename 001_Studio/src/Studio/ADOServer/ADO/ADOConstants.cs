/*
 * Holds flag constants for the query execution functions; the private constructor prevents
 * instances.
 */
namespace Studio.ADOServer.ADO
{
	/// <summary>
	/// Constants for use in query execution functions.
	/// </summary>
	internal class ADOConstants
	{
		/// <summary>
		/// used to randomly query following statements
		/// until one meets the condition
		/// </summary>
		public const int ST_ADO_QUERY_RANDOM = 0x0001;
		private ADOConstants() {}
	}

	/// <summary>
	/// Column data types, numbered as the protocol's type codes.
	/// </summary>
	public enum StDataStorageType
	{
		TBool = 0,
		TInteger = 1,
		TReal = 2,
		TString = 3,
		TTimeStamp = 5
	}
}
