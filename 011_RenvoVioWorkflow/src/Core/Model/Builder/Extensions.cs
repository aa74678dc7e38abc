/*
 * Formats a TimeSpan as a compact interval string by appending only its positive components, in
 * day, hour, minute, second, millisecond order, with no separators.
 */
using System;
using System.Linq;
using System.Text;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal static class Extensions
    {
        public static string ToWorkflowEngineInterval(this TimeSpan interval)
        {
            var sb = new StringBuilder();
            // For example, 1 day, 2 hours and 30 ms gives "1d2h30ms"; a zero or negative span
            // gives an empty string.
            if (interval.Days > 0)
            {
                sb.Append($"{interval.Days}d");
            }

            if (interval.Hours > 0)
            {
                sb.Append($"{interval.Hours}h");
            }

            if (interval.Minutes > 0)
            {
                sb.Append($"{interval.Minutes}m");
            }

            if (interval.Seconds > 0)
            {
                sb.Append($"{interval.Seconds}s");
            }

            if (interval.Milliseconds > 0)
            {
                sb.Append($"{interval.Milliseconds}ms");
            }

            return sb.ToString();
        }
    }
}
