/*
 * Scheme update payload, where CanBeInlined may be null, unlike the creation payloads.
 */
namespace RenvoVio.Workflow.Api.Models
{
    internal record SchemeUpdateRequest(string Code, Scheme Scheme, bool? CanBeInlined, List<string> InlinedSchemes, List<string> Tags);
}
