/*
 * Defines the base set of parameters for reaching a form within a process instance; only ProcessId
 * is required, so the identity and command filter may be null.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

using System.Runtime.CompilerServices;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
	public abstract record AccessFormParameters
    {
        public required Guid ProcessId { get; init; }

        public string IdentityId { get; init; }
        
        public string CommandNameFilter { get; init; }
        
        public bool ConditionCheck { get; init; }
    }
}
