using System;

namespace RenvoVio.Workflow.Api.Models
{
    /// <summary>
    /// Represents Global Parameter
    /// </summary>
    /// <param name="Id">Identifier</param>
    /// <param name="Type">Type</param>
    /// <param name="Name">Name</param>
    /// <param name="Value">Value</param>
    /// <param name="TenantId">Tenant Identifier</param>
    internal record GlobalParameterModel(Guid Id, string Type, string Name, object Value, string? TenantId = null);
}
