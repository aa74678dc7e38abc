/*
 * Converts a DateTime to and from one fixed invariant-culture text form with milliseconds; parsing
 * accepts only that exact form and throws FormatException on any other string.
 */
using System;
using System.Globalization;

namespace RenvoVio.Workflow.Plugins
{
    public static class DateTimeExtensions
    {
        public static string ToLongStringDateTime(this DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        public static DateTime ToLongDateTime(this string dateTime)
        {
            return DateTime.ParseExact(dateTime, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
