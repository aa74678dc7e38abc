/*
 * Thrown when an operation that needs the current HTTP request runs outside one.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class HttpContextNotAvailableException : InvalidOperationException
{
    public HttpContextNotAvailableException()
        : base("HttpContext is not available. This operation can only be performed in the context of an HTTP request.")
    {
    }
}
