/*
 * Method attribute that binds a route path to the HTTP PUT verb only.
 */
namespace RenvoVio.Workflow.Api.Builder;

[AttributeUsage(AttributeTargets.Method)]
internal class PutEndpointAttribute : EndpointAttribute
{
    public PutEndpointAttribute(string path)
        : base(path, "PUT")
    {
    }
}
