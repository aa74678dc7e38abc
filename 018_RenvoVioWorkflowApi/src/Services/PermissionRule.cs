namespace RenvoVio.Workflow.Api.Services;

/// <summary>
/// One rule of a permissions claim, written "effect:target", e.g. "allow:workflow-api",
/// "deny:workflow-api.rpc" or "allow:tenants:a,b". The effect is lower case.
/// </summary>
internal abstract class PermissionRule
{
    private const string AllowText = "allow";
    private const string DenyText = "deny";

    public abstract PermissionRuleType Type { get; }

    /// <summary>
    /// Quoted as a whole when the text needs it, so a rule never breaks the ';' separated list.
    /// </summary>
    public static string Serialize(string target, Effect effect)
    {
        var effectText = effect == Effect.Allow ? AllowText : DenyText;
        return WorkflowApiPermissionsParser.SerializeRule($"{effectText}:{target}");
    }

    /// <summary>
    /// The effect ends at the first ':', so the target may hold further colons (the tenant list).
    /// A target starting with "tenants" is a tenant rule, any other must name operations.
    /// </summary>
    public static bool TryCreate(string value, IReadOnlySet<string> operationIds, out PermissionRule rule)
    {
        rule = null!;
        var separator = value.IndexOf(':');
        if (separator <= 0)
        {
            return false;
        }

        Effect effect;
        switch (value[..separator])
        {
            case AllowText:
                effect = Effect.Allow;
                break;
            case DenyText:
                effect = Effect.Deny;
                break;
            default:
                return false;
        }

        var target = value[(separator + 1)..];
        if (target == WorkflowApiPermissionsParser.TenantPrefix
            || target.StartsWith(WorkflowApiPermissionsParser.TenantPrefix + ":", StringComparison.Ordinal))
        {
            if (!TenantPermissionRule.TryCreate(target, effect, out var tenantRule))
            {
                return false;
            }

            rule = tenantRule;
            return true;
        }

        if (!OperationPermissionRule.TryCreate(target, operationIds, effect, out var operationRule))
        {
            return false;
        }

        rule = operationRule!;
        return true;
    }
}
