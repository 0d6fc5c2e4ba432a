/*
 * Formats a DateTime with its current-culture ToString, then inserts a dot and three-digit
 * milliseconds right after the last digit, so a trailing AM/PM designator stays at the end.
 */
using System;

namespace Studio.ADOServer.Miscellaneous
{
    class DateTimeExtensions
    {
        internal static String dateTimeToStringWithMiliseconds (DateTime dt )
        {
            String dateString = dt.ToString();
            String miliseconds = dt.Millisecond.ToString();

            if (miliseconds.Length > 3)
            {
                miliseconds = miliseconds.Substring(0, 3);
            }
            
            // Left-pads the milliseconds, e.g. 7 becomes 007.
            while (miliseconds.Length < 3)
            {
                miliseconds = "0" +  miliseconds;
            }


            int lastNumber = StringExtensions.findLastNumber(dateString);
            dateString = dateString.Insert(lastNumber + 1,"."+ miliseconds);

            return dateString;
        }
    }
}
