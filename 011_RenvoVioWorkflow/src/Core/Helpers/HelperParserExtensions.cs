using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Helpers
{
    /// <summary>
    /// Extension forms of the HelperParser methods, for call chains such as
    /// GetParameter(...).SplitWithTrim(separator).
    /// </summary>
    public static class HelperParserExtensions
    {
        /// <summary>
        /// The separator defaults to a comma, so "a, b,,c" gives a, b and c.
        /// </summary>
        public static List<string> SplitWithTrim(this string text, string delimiter = ",")
        {
            return HelperParser.SplitWithTrim(text, delimiter);
        }

        public static List<(string Left, string Right)> Parse2xNList(this string text, string outerDelimiter,
            string innerDelimiter)
        {
            return HelperParser.Parse2xNList(text, outerDelimiter, innerDelimiter);
        }

        public static string CamelCasingToPhrase(this string source, bool firstBig = true)
        {
            return HelperParser.CamelCasingToPhrase(source, firstBig);
        }
    }
}
