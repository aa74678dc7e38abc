/*
 * Creates permissions builders that share one parser and turns permission values into claims of
 * the WorkflowApiPermissions type, which is the claim type the authorization code reads.
 */
using System;
using System.Security.Claims;

namespace RenvoVio.Workflow.Api.Services;

internal sealed class WorkflowApiPermissions : IWorkflowApiPermissions
{
    private readonly WorkflowApiPermissionsParser _parser;

    public WorkflowApiPermissions(WorkflowApiPermissionsParser parser)
    {
        _parser = parser;
    }

    internal WorkflowApiPermissions(string[] operationIds)
        : this(new WorkflowApiPermissionsParser(operationIds))
    {
    }

    public IWorkflowApiPermissionsBuilder CreateBuilder()
    {
        return WorkflowApiPermissionsBuilder.Create(_parser);
    }

    public Claim BuildClaim(string value)
    {
        // SetValue parses the string and throws on an invalid value, so the claim carries the
        // re-serialized, canonically ordered form.
        var builder = CreateBuilder().SetValue(value);
        return new Claim("WorkflowApiPermissions", builder.GetValue());
    }

    public Claim BuildClaim(Action<IWorkflowApiPermissionsBuilder> configure)
    {
        var builder = CreateBuilder();
        configure(builder);

        return new Claim("WorkflowApiPermissions", builder.GetValue());
    }
}
