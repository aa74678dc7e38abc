/*
 * Marks a method with a route path and one or more HTTP verbs; the Get, Post, Put and Delete
 * subclasses each fix a single verb.
 */
namespace RenvoVio.Workflow.Api.Builder;

[AttributeUsage(AttributeTargets.Method)]
internal class EndpointAttribute : Attribute
{
    public EndpointAttribute(string path, params string[] methods)
    {
        // A blank path or an empty verb list throws when the attribute is built, so every instance
        // holds both a path and at least one verb.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Endpoint path cannot be null or whitespace.", nameof(path));
        }
        
        if (methods.Length == 0)
        {
            throw new ArgumentException("Endpoint methods cannot be empty.", nameof(methods));
        }
        
        Path = path;
        Methods = methods;
    }

    public string Path { get; }
    
    public string[] Methods { get; }
}
