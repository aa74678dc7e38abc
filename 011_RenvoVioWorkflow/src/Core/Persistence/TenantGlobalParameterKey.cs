using System;

namespace RenvoVio.Workflow.Core.Persistence
{
    /// <summary>
    /// Identifies a single parameter in the storage.
    /// </summary>
    public sealed record TenantGlobalParameterKey
    {
        /// <summary>
        /// Gets a value of a tenant id. If <see langword="null" />, then the parameter isn't tenant specific and is available
        /// in all tenants and also when Multitenancy is disabled.
        /// </summary>
        public string TenantId { get; init; }

        /// <summary>
        /// Gets a value of a type of the parameter.
        /// </summary>
        public required string Type { get; init; }

        /// <summary>
        /// Gets the name of the parameter.
        /// </summary>
        public required string Name { get; init; }
    }
}
