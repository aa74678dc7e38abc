/*
 * Scheme creation payloads; the WithCode variant carries the scheme code inside the body itself.
 */
namespace RenvoVio.Workflow.Api.Models
{
    internal record SchemeCreateRequestWithCode(string Code, Scheme Scheme, bool CanBeInlined, List<string> InlinedSchemes, List<string> Tags);
    internal record SchemeCreateRequest(Scheme Scheme, bool CanBeInlined, List<string> InlinedSchemes, List<string> Tags);
}
