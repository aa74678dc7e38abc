namespace RenvoVio.Workflow.Api.Services;

/// <summary>
/// Allows or denies one operation, or every operation under a dotted prefix: "workflow-api" (the
/// root rule) covers all, "workflow-api.rpc" all RPC operations.
/// </summary>
internal sealed class OperationPermissionRule : PermissionRule
{
    private OperationPermissionRule(string target, Effect effect)
    {
        Target = target;
        Effect = effect;
        // One more segment, one more specific: "workflow-api" is 1, an operation id at least 2.
        Specificity = target.Count(character => character == '.') + 1;
    }

    public override PermissionRuleType Type => PermissionRuleType.Operation;

    public string Target { get; }

    public Effect Effect { get; }

    public int Specificity { get; }

    public bool IsRootRule => Target == WorkflowApiPermissionsParser.OperationPrefix;

    /// <summary>
    /// Null when the rule does not cover the operation, so a less specific rule decides.
    /// </summary>
    public bool? IsOperationAllowed(string operationId)
    {
        var covers = operationId == Target
                     || operationId.StartsWith(Target + ".", StringComparison.Ordinal);
        return covers ? Effect == Effect.Allow : null;
    }

    /// <summary>
    /// The target must be the root, an operation id, or a prefix of operation ids ending at a '.';
    /// ids compare ordinally.
    /// </summary>
    public static bool TryCreate(string target, IReadOnlySet<string> operationIds, Effect effect, out OperationPermissionRule? rule)
    {
        rule = null;
        if (string.IsNullOrEmpty(target))
        {
            return false;
        }

        var known = target == WorkflowApiPermissionsParser.OperationPrefix
                    || operationIds.Contains(target)
                    || operationIds.Any(operationId => operationId.StartsWith(target + ".", StringComparison.Ordinal));
        if (!known)
        {
            return false;
        }

        rule = new OperationPermissionRule(target, effect);
        return true;
    }
}
