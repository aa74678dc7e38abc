/*
 * Carries one request to run a named command on a form, with the form key, the process, the acting
 * and impersonated identities, and the submitted data.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    public record ExecuteFormParameters
    {
        public required FormKey FormKey { get; init; }

        public required string CommandName { get; init; }

        public required Guid ProcessId { get; init; }

        public string IdentityId { get; init; }
        
        public string ImpersonatedIdentityId { get; init; }

        public required object FormData { get; init; }
    }
}
