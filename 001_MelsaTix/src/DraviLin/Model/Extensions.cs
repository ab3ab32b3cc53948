/*
 * Adds formatting helpers: fixed "HH:mm" and "MM/dd/yyyy" patterns for DateTime, and CapFirst for
 * strings.
 */
using System;

namespace DraviLin.Model
{
    public static class Extensions
    {
        public static string ToShortTimeString(this DateTime time)
        {
            return time.ToString("HH:mm");
        }

        public static string ToShortDateString(this DateTime time)
        {
            return time.ToString("MM/dd/yyyy");
        }

        public static string CapFirst(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }

            if (str.Length == 1)
            {
                return str.ToUpper();
            }

            // Uppercases the first character and lowercases the rest, so "hELLO" becomes "Hello";
            // null or empty input returns "".
            return str.Substring(0, 1).ToUpper() + str.Substring(1).ToLower();
        }
    }
}
