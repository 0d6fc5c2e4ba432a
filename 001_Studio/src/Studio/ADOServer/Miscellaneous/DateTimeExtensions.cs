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
            string dateString = dt.ToString();
            string milliseconds = dt.Millisecond.ToString();
            if (milliseconds.Length>3)
            {
                milliseconds = milliseconds.Substring(0,3);
            }
            while (milliseconds.Length<3) milliseconds = "0" + milliseconds;
            int lastDigitIndex = StringExtensions.findLastNumber(dateString);
            dateString = dateString.Insert(lastDigitIndex + 1, "." + milliseconds);
            return dateString;
        }
    }
}
