/*
 * Formats a date with the culture's default ToString and inserts a dot and three-digit
 * milliseconds just after the index that findLastNumber returns; for example, 7 milliseconds
 * become .007.
 */
using System;

namespace Studio.ADOServer.Miscellaneous
{
    static class DateTimeExtensions
    {
        internal static string dateTimeToStringWithMiliseconds(this DateTime dt)
        {
            string sred = dt.ToString();
            string s5_6 = dt.Millisecond.ToString();
            if (s5_6.Length>3)
            {
                s5_6 = s5_6.Substring(0,3);
            }
            while (s5_6.Length<3) s5_6 = "0" + s5_6;
            int li = StringExtensions.findLastNumber(sred);
            sred = sred.Insert(li + 1, "." + s5_6);
            return sred;
        }
    }
}
