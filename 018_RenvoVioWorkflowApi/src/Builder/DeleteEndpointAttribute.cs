/*
 * Method attribute that binds a route path to the HTTP DELETE verb only.
 */
namespace RenvoVio.Workflow.Api.Builder;

[AttributeUsage(AttributeTargets.Method)]
internal class DeleteEndpointAttribute : EndpointAttribute
{
    public DeleteEndpointAttribute(string path)
        : base(path, "DELETE")
    {
    }
}
