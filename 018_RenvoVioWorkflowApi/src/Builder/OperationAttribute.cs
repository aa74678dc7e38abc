/*
 * Tags a method with an operation ID and exposes that same string as the endpoint name through
 * IEndpointNameMetadata.
 */
using Microsoft.AspNetCore.Routing;

namespace RenvoVio.Workflow.Api.Builder;

[AttributeUsage(AttributeTargets.Method)]
internal class OperationAttribute : Attribute, IEndpointNameMetadata
{
    public OperationAttribute(string operationId)
    {
        OperationId = operationId;
    }
    
    public string OperationId { get; }
    
    string? IEndpointNameMetadata.EndpointName => OperationId;
}
