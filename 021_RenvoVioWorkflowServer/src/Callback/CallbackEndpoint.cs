/*
 * Holds a callback server URL and its token, and builds a URL that carries them as query
 * parameters.
 */
using Microsoft.AspNetCore.WebUtilities;

namespace RenvoVio.WorkflowServer.Callback
{
    public class CallbackEndpoint
    {
        public string Url { get; set; }
        public string Token { get; set; }

        public CallbackEndpoint(
            string url = "",
            string token = ""
        )
        {
            this.Url = url;
            this.Token = token;
        }

        /// <summary>
        /// Adds schemeCode first and then token, skipping any blank value, so Url "/cb" with
        /// schemeCode "S1" and Token "abc" gives "/cb?schemeCode=S1&amp;token=abc".
        /// </summary>
        public string GetUrl(string schemeCode = null)
        {
            return TryAddParameterToUrl(
                TryAddParameterToUrl(
                    Url, 
                    nameof(schemeCode), 
                    schemeCode
                ), 
                nameof(Token).ToLower(), 
                Token
            );
        }

        private static string TryAddParameterToUrl(string url, string name, string value)
        {
            return string.IsNullOrWhiteSpace(value) 
                ? url 
                : QueryHelpers.AddQueryString(url, name, value);
        }
    }
}
