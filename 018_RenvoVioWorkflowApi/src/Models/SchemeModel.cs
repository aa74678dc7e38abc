/*
 * Stored scheme shape, with an optional tenant id that defaults to null.
 */
namespace RenvoVio.Workflow.Api.Models
{
    internal record SchemeModel(string Code, Scheme Scheme, bool CanBeInlined, List<string> InlinedSchemes, List<string> Tags, string? TenantId = null);
}
