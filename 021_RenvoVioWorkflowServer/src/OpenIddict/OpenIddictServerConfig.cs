/*
 * Supplies the fixed set of seven scope names that ConfigureOpenIddict registers with the
 * OpenIddict server; each call builds a new sequence.
 */
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer.OpenIddict
{
    internal static class OpenIddictServerConfig
    {
        internal static IEnumerable<string> GetApiScopes()
        {
            return
            [
                "profile",
                "WorkflowApi",
                "AdminPanel",
                "Designer",
                "roles",
                "email",
                "ExternalLogins"
            ];
        }
    }
}
