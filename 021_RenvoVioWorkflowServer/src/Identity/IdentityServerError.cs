/*
 * Supports the identity server error page: one method fetches the error context for an error id,
 * and the other fills placeholders in an HTML template.
 */
using System.Threading.Tasks;
using IdentityServer4.Models;
using IdentityServer4.Services;

namespace RenvoVio.WorkflowServer.Identity
{
    public static class IdentityServerError
    {
        /// <summary>
        /// Starts with an "empty" message, so Error is always set even when the interaction service
        /// returns null for an unknown id.
        /// </summary>
        public static async Task<IdentityServerErrorInfo> GetErrorInfoAsync(IIdentityServerInteractionService interaction, string errorId)
        {
            var error = new IdentityServerErrorInfo
            {
                Error = new ErrorMessage(){Error = "empty", ErrorDescription = "empty"}
            };

            var message = await interaction.GetErrorContextAsync(errorId);
            if (message != null)
            {
                error.Error = message;
            }
            return error;
        }

        /// <summary>
        /// Replaces every occurrence of both placeholders, then swaps the empty base href for the
        /// configured one so relative links resolve; a null page throws.
        /// </summary>
        public static string ErrorPageProcessing(string page, string errorHeader, string errorDescription)
        {
            page = page.Replace("{errorHeaderMessage}", errorHeader);
            page = page.Replace("{errorDescriptionMessage}", errorDescription);
            page = page.Replace(HttpRequestsProcessor.EmptyBaseHref, HttpRequestsProcessor.BaseHref);
            return page;
        }
    }

    public class IdentityServerErrorInfo
    {
        public ErrorMessage Error { get; set; }
    }
}
