/*
 * Bridges the workflow designer's HTTP GET and POST requests to the runtime's designer API. Query
 * values, and for POST also form fields and the first uploaded file, are gathered into a parameter
 * collection together with the request tenant ID and passed to DesignerAPIAsync. The returned text
 * is sent back as content, unless the runtime flags an exception, in which case that text is
 * thrown as a WorkflowDesignerApiException.
 */
using System.Collections.Specialized;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Exceptions;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api.Operations;

/// <summary>
/// Represents the designer operation group.
/// </summary>
/// <param name="services">
/// The service provider.
/// </param>
internal class Designer(IServiceProvider services) : IOperationGroup
{
    private WorkflowRuntime Runtime => services.GetHttpContextWorkflowRuntime();

    private String? TenantId => services.GetHttpContextWorkflowTenantId();

    [Operation("workflow-api.designer.get")]
    [GetEndpoint("designer")]
    public async Task<ContentHttpResult> DesignerGetAsync(HttpContext httpContext)
    {
        var request = httpContext.Request;

        var parameters = new NameValueCollection();

        foreach (var (key, value) in request.Query)
        {
            // Keys are lowercased before adding, and Add appends rather than replaces, so values
            // for a key repeated in the query are kept together.
            parameters.Add(key.ToLower(), value.ToString());
        }

        // Set replaces every value under this key, and NameValueCollection compares keys
        // case-insensitively by default, so a lowercased tenantid sent by the client is
        // overwritten as well.
        parameters.Set("TenantId", TenantId);

        var (response, isException) = await Runtime.DesignerAPIAsync(parameters, null, true).ConfigureAwait(false);

        if (isException)
            throw new WorkflowDesignerApiException(response);

        return TypedResults.Text(response);
    }

    [Operation("workflow-api.designer")]
    [PostEndpoint("designer")]
    public async Task<ContentHttpResult> DesignerPostAsync(HttpContext httpContext)
    {
        var request = httpContext.Request;

        var parameters = new NameValueCollection();

        foreach (var (key, value) in request.Query)
        {
            parameters.Add(key.ToLower(), value.ToString());
        }

        // Form fields are added after query values, so a key present in both keeps both values
        // instead of one winning.
        foreach (var (key, value) in request.Form)
        {
            parameters.Add(key.ToLower(), value.ToString());
        }

        parameters.Set("TenantId", TenantId);

        // Only the first uploaded file is streamed to the runtime; with no files the body is null,
        // as in the GET handler.
        var body = request.Form.Files.FirstOrDefault()?.OpenReadStream();

        var (response, isException) = await Runtime.DesignerAPIAsync(parameters, body, true).ConfigureAwait(false);

        if (isException)
            throw new WorkflowDesignerApiException(response);

        return TypedResults.Text(response);
    }
}
