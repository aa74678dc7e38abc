/*
 * Replaces parameter placeholders written as @Name, @(Name) or either with a ":format" suffix,
 * using process parameter values. SubstituteAsync finds all matches and rebuilds the string piece
 * by piece. GetValueForReplaceAsync renders each match depending on whether the value is null,
 * whether a format (including json) is given, and whether the placeholder was quoted. The returned
 * flag is true only when at least one match was replaced.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.CodeActions
{
    public static class SubstitutionsProcessor
    {
        public static async Task<(string, bool)> SubstituteAsync(string value, ProcessInstance processInstance)
        {
            bool substituted = false;
            // Null, empty or whitespace input comes back unchanged with the flag false.
            if (string.IsNullOrWhiteSpace(value))
            {
                return (value, substituted);
            }

            // A quick check that skips the regex when no '@' appears at all.
            if (!value.Contains('@'))
            {
                return (value, substituted);
            }

            // An optional opening quote is captured. The bare @ must stand at the start, after a
            // non-word character, or after a literal "\n". The bracket form allows spaces in
            // dotted names. A colon begins a format unless it is followed by '@'. The matching
            // closing bracket and quote are consumed. Matching that runs past one second throws
            // RegexMatchTimeoutException.
            var regexResult = Regex.Matches(value,
                "(?:((?<MaybeWithSingleQuote>\\')|())|((?<MaybeWithDoubleQuote>\\\")|()))(?<FindParameter>(?<MaybeWithBracket>@\\()|(?<WithoutBracket>(?<=[^\\w]|^|\\\\n)@))(?<ParameterName>(?(MaybeWithBracket)[\\w ]+(\\.[\\w ]+)*|\\w+(\\.\\w+)*))((?<MaybeExistsFormat>:(?!\\s*@))|())(?<Format>(?(MaybeExistsFormat)(?(MaybeWithBracket)([^\"'()]|(?<=\\\\)(\\(|\\)|\\\"|'))*|[^\\(\\)\\{\\}\\[\\]\\s\\\"']*)|))(?<EndWithBracketIfExists>(?(MaybeWithBracket)\\)|))(?<EndWithQuotesIfExists>(?(MaybeWithDoubleQuote)\\\"|(?<EndWithQuotesIfExists>(?(MaybeWithSingleQuote)\\'|))))",
                RegexOptions.Compiled, TimeSpan.FromSeconds(1));

            if (regexResult.Count < 1)
            {
                return (value, substituted);
            }

            var sb = new StringBuilder();
            int lastMatchEndIndex = 0;

            foreach (Match match in regexResult)
            {
                // Copies the literal text between matches. Example: "Hi @Name!" with Name "Bob"
                // appends "Hi ", then "Bob", then the tail "!", giving "Hi Bob!".
                sb.Append(value, lastMatchEndIndex, match.Index - lastMatchEndIndex);
                var valueForReplace = await GetValueForReplaceAsync(match, processInstance).ConfigureAwait(false);
                sb.Append(valueForReplace);
                lastMatchEndIndex = match.Index + match.Length;
            }

            // Appends the text after the last match.
            sb.Append(value, lastMatchEndIndex, value.Length - lastMatchEndIndex);

            return (sb.ToString(), true);
        }

        private static async Task<string> GetValueForReplaceAsync(Match match, ProcessInstance processInstance)
        {
            var containsFormat = !string.IsNullOrEmpty(match.Groups["Format"].Value);
            // Inside bracketed formats, \( and \) are written escaped so they do not close the
            // bracket; they are unescaped here before use.
            var format = match.Groups["Format"].Value.Replace("\\(", "(").Replace("\\)", ")");
            var parameterName = match.Groups["ParameterName"].Value;
            var containsQuotesAround =
                !string.IsNullOrEmpty(match.Groups["MaybeWithSingleQuote"].Value) ||
                !string.IsNullOrEmpty(match.Groups["MaybeWithDoubleQuote"].Value);
            // The format "json" is matched case-insensitively and is the only format that null is
            // allowed to take.
            var isJson = containsFormat && format.Equals("json", StringComparison.OrdinalIgnoreCase);
            var parameter =
                await processInstance.GetParameterAsync<dynamic>(parameterName).ConfigureAwait(false);

            if (parameter == null)
            {
                if (containsFormat)
                {
                    if (isJson)
                    {
                        return "null";
                    }
                    else
                    {
                        throw new Exception(
                            $"Get \"{parameterName}\" process parameter returns null. Unable to format null value.");
                    }
                }
                else
                {
                    // A quoted placeholder consumed its own quotes, so an empty quoted string ""
                    // is put back in their place.
                    return (containsQuotesAround ? "\"\"" : string.Empty);
                }
            }
            else
            {
                if (containsFormat)
                {
                    if (isJson)
                    {
                        if (containsQuotesAround)
                        {
                            return ParametersSerializer.Serialize(parameter);
                        }
                        else
                        {
                            string json = ParametersSerializer.Serialize(parameter);

                            // A JSON string value such as "abc" loses its outer quotes, which are
                            // replaced by \" on each side, giving \"abc\".
                            if (json.First() == '\"' && json.Last() == '\"' && json.Length >= 2)
                            {
                                json = json.Remove(0, 1);
                                json = json.Remove(json.Length - 1, 1);
                                json = json.Insert(0, @"\""");
                                json = json.Insert(json.Length, @"\""");
                            }

                            return json;
                        }
                    }
                    else
                    {
                        // ToString(format) is bound at runtime on the parameter's actual type. For
                        // example, '@Amount:N2' with 5 gives "5.00" in quotes, with the decimal
                        // separator set by the current culture.
                        return containsQuotesAround
                            ? string.Format("\"{0}\"", parameter.ToString(format))
                            : parameter.ToString(format);
                    }
                }
                else
                {
                    return containsQuotesAround
                        ? string.Format("\"{0}\"", parameter.ToString())
                        : parameter.ToString();
                }
            }
        }
    }
}
