/*
 * Appends caller-supplied headers to the HTTP response. Headers are filtered first: a header is
 * dropped if its name contains whitespace, or if its name or value contains a character above code
 * 127.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace RenvoVio.WorkflowServer.OpenIddict
{
    internal static class HttpUtil
    {
        internal static void FillResponseHeader(this HttpContext context, Dictionary<string, string> headers)
        {
            // A null dictionary adds nothing.
            if (headers == null) return;
            foreach (var header in headers.Where(IsValidHeader))
            {
                context.Response.Headers.Append(header.Key, header.Value);
            }
        }
        
        private static bool IsValidHeader(KeyValuePair<string, string> header)
        {
            // For example, the name "X Id" is rejected, and so is the name "X-Id" with the value
            // "café".
            return !Regex.IsMatch(header.Key, @"\s") && 
                   ContainsOnlyAsciiCharacters(header.Key) &&
                   ContainsOnlyAsciiCharacters(header.Value);
        }

        private static bool ContainsOnlyAsciiCharacters(string value)
        {
            return !value.Any(c => c > 127);
        }
    }
}
