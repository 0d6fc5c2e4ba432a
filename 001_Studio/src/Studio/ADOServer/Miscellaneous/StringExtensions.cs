/*
 * Scans a string from its end to find where its last digit character sits.
 */
namespace Studio.ADOServer.Miscellaneous
{
    class StringExtensions
    {
        /// <summary>
        /// This finds the last number in a string, seeing letters before or after the same as spaces and returns its index
        /// So for 
        /// Zippy the pinhead 2845
        /// It returns the index for the "5"
        /// But for the following it returns the same
        /// Zippy the pinhead 2846asas
        /// 
        /// </summary>
        /// <param name="str">The string to check</param>
        /// <returns>The index of the last number</returns>
        internal static int findLastNumber(string str)
        {
            // Walks backwards and returns the first position whose character parses as an integer;
            // "ab12cd" gives 3, and -1 is returned when the scan meets no digit.
            for (int i = str.Length - 1; i >= 0; i--)
            {
                try
                {
                    int.Parse(str[i].ToString());
                    return i;
                }
                catch
                {
                    continue;
                }
            }
            return -1;
        }
    }
}
