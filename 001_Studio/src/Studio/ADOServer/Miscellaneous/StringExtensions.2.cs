/*
 * Returns the index of the last character that int.Parse accepts, scanning from the end, or -1 if
 * there is none; e.g. "12:30 PM" gives 4.
 */
namespace Studio.ADOServer.Miscellaneous
{
    class StringExtensions
    {
        internal static int findLastNumber(string str)
        {
            int lastNumber;
            for (lastNumber = str.Length - 1; lastNumber >= 0; lastNumber--)
            {
                try
                {
                    int.Parse(str[lastNumber].ToString());
                    return lastNumber;
                }
                catch { }
            }

            return -1;
        }
    }
}
