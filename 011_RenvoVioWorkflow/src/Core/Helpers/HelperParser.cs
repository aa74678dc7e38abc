/*
 * Splits delimited text into trimmed lists, pairs, and pairs of lists, matches text against * and
 * ? masks, and turns camel-case identifiers into words or phrases. In the pair parsers, outer
 * delimiters separate items and inner delimiters split each item into left and right; the
 * three-level form splits each side again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenvoVio.Workflow.Core.Helpers
{
    public static class HelperParser
    {
        /// <summary>
        /// Null text gives an empty list. RemoveEmptyEntries runs before Trim, so a whitespace-only
        /// piece stays as an empty string: "a, ,b" with "," gives ["a", "", "b"].
        /// </summary>
        public static List<string> SplitWithTrim(string text, string[] delimiter)
        {
            return text?.Split(delimiter, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList() ??
                   new List<string>();
        }

        public static List<string> SplitWithTrim(string text, string delimiter)
        {
            return SplitWithTrim(text, new [] {delimiter});
        }

        public static List<(string Left, string Right)> Parse2xNList(string text, string[] outerDelimiters,
            string[] innerDelimiters)
        {
            var parsedInput = SplitWithTrim(text, outerDelimiters);
            var result = new List<(string Left, string Right)>();
            foreach (var item in parsedInput)
            {
                var splitedItem = SplitWithTrim(item, innerDelimiters);
                // First and Last take the outer ends, so "a=b=c" gives ("a", "c"), and an item
                // with no inner delimiter gives its text twice. An item made only of delimiters
                // leaves an empty list, and First throws.
                result.Add((splitedItem.First(), splitedItem.Last()));
            }

            return result;
        }

        public static List<(string Left, string Right)> Parse2xNList(string text, string outerDelimiter,
            string innerDelimiter)
        {
            return Parse2xNList(text, new[] {outerDelimiter}, new[] {innerDelimiter});
        }

        /// <summary>
        /// For "x,y=1|z=2" with outer "|", inner "=" and "," on both sides, the result is [([x, y],
        /// [1]), ([z], [2])].
        /// </summary>
        private static List<(List<string> Left, List<string> Right)> Parse2xNxNList(string text,
            string[] outerDelimiters, string[] innerDelimiters,
            string[] leftDelimiters, string[] rightDelimiters)
        {
            var result = new List<(List<string> Left, List<string> Right)>();
            var parsed2xN = Parse2xNList(text, outerDelimiters, innerDelimiters);
            foreach (var item in parsed2xN)
            {
                result.Add((SplitWithTrim(item.Left, leftDelimiters), SplitWithTrim(item.Right, rightDelimiters)));
            }

            return result;
        }

        public static List<(List<string> Left, List<string> Right)> Parse2xNxNList(string text,
            string outerDelimiter, string innerDelimiter,
            string leftDelimiter, string rightDelimiter)
        {
            return Parse2xNxNList(text, new[] {outerDelimiter}, new[] {innerDelimiter}, new[] {leftDelimiter},
                new[] {rightDelimiter});
        }

        public static string Join(string separator, IEnumerable<string> values)
        {
            // Null values join to an empty string.
            return string.Join(separator, values ?? new List<string>());
        }

        /// <summary>
        /// Case-sensitive match where ? stands for one character and * for any run. Each buffer has
        /// one extra slot left as '\0' to mark its end. After the literal run up to the first star,
        /// the position after the latest star and the next source start are remembered, and a
        /// mismatch rewinds to them. For "abc" against "a*c", b fails against c, the source start
        /// moves on, c matches, and the result is true.
        /// </summary>
        public static bool CheckMask(string Source, string maskFiles)
        {
            char[] s = new char[Source.Length + 1];
            char[] m = new char[maskFiles.Length + 1];
            Source.CopyTo(0, s, 0, Source.Length);
            maskFiles.CopyTo(0, m, 0, maskFiles.Length);
            int ss = 0;
            int ms = 0;
            for (; s[ss] != '\x0000' && m[ms] != '*'; ms++, ss++)
                if ((m[ms] != s[ss]) && (m[ms] != '?'))
                    return false;
            int s1 = 0;
            int m1 = 0;
            for (;;)
            {
                if (s[ss] == '\x0000')
                {
                    for (; m[ms] == '*'; ms++) ;
                    return m[ms] == '\x0000';
                }

                if (m[ms] == '*')
                {
                    if (m[++ms] == '\x0000') return true;
                    m1 = ms;
                    s1 = ss + 1;
                }
                else if ((m[ms] == s[ss]) || (m[ms] == '?'))
                {
                    ms++;
                    ss++;
                }
                else
                {
                    ms = m1;
                    ss = s1++;
                }
            }
        }

        public static List<string> SplitCamelCasing(string source)
        {
            const string regexStr = @"(^\p{Ll}+|\p{Lu}+(?!\p{Ll})|\p{Lu}\p{Ll}+)";
            // Regex.Split returns the captured words along with the text between them, and empty
            // pieces are dropped: "parseHTTPResponse" gives parse, HTTP, Response, and "Item2Name"
            // gives Item, 2, Name.
            return Regex.Split(source, regexStr, RegexOptions.Compiled).Where(x => !(string.IsNullOrEmpty(x))).ToList();
        }

        public static string CamelCasingToPhrase(string source, bool firstBig = true)
        {
            var words = SplitCamelCasing(source);
            // The title-case test uses IndexOf, so a later word equal to the first is title-cased
            // too: "DataToData" gives "Data to Data". ToTitleCase leaves an all-capital word such
            // as HTTP unchanged.
            var props = words.Select(word =>
                    (words.IndexOf(word) == 0) & firstBig
                        ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word)
                        : word.ToLower())
                .ToArray();
            return String.Join(" ", props);
        }
    }
}
