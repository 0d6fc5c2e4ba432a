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
}
