/*
 * Method attribute that binds a route path to the HTTP POST verb only.
 */
namespace RenvoVio.Workflow.Api.Builder;

[AttributeUsage(AttributeTargets.Method)]
internal class PostEndpointAttribute : EndpointAttribute
{
    public PostEndpointAttribute(string path)
        : base(path, "POST")
    {
    }
}
