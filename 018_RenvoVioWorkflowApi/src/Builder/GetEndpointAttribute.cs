/*
 * Method attribute that binds a route path to the HTTP GET verb only.
 */
namespace RenvoVio.Workflow.Api.Builder;

[AttributeUsage(AttributeTargets.Method)]
internal class GetEndpointAttribute : EndpointAttribute
{
    public GetEndpointAttribute(string path)
        : base(path, "GET")
    {
    }
}
