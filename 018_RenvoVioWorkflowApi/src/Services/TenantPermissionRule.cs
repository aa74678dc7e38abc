/*
 * A permission rule that decides access per tenant id, built from target strings of the form
 * "tenants" or "tenants:id1,id2". The bare form has no ids, so the given effect is the default for
 * every tenant. In the list form, the inverted effect is stored as the default, and
 * IsTenantAllowed inverts it again for listed ids. Serialize produces the same two forms, so
 * parsing and writing stay symmetric.
 */
namespace RenvoVio.Workflow.Api.Services;

internal sealed class TenantPermissionRule : PermissionRule
{
    /// <summary>
    /// Ordinal set, so tenant id matching is case-sensitive.
    /// </summary>
    private readonly HashSet<string> _tenantIds;

    private TenantPermissionRule(Effect defaultEffect, string[] tenantIds)
    {
        DefaultEffect = defaultEffect;
        _tenantIds = tenantIds.ToHashSet(StringComparer.Ordinal);
    }

    public override PermissionRuleType Type => PermissionRuleType.Tenant;
    public Effect DefaultEffect { get; }
    /// <summary>
    /// Builds a new array on each call, in hash-set order.
    /// </summary>
    public IReadOnlyList<string> TenantIds => _tenantIds.ToArray();

    public bool IsTenantAllowed(string tenantId)
    {
        TenantRegistry.EnsureTenantIdCorrect(tenantId);

        // For "tenants:a" parsed with effect E, DefaultEffect is Invert(E). Tenant "a" is judged
        // by Invert(DefaultEffect), and every other tenant by DefaultEffect.
        return _tenantIds.Contains(tenantId)
            ? WorkflowApiPermissionsParser.Invert(DefaultEffect) == Effect.Allow
            : DefaultEffect == Effect.Allow;
    }

    public static bool TryCreate(string target, Effect effect, out TenantPermissionRule rule)
    {
        if (target == "tenants")
        {
            rule = new TenantPermissionRule(effect, []);
            return true;
        }

        if (!target.StartsWith("tenants:", StringComparison.Ordinal))
        {
            rule = null!;
            return false;
        }

        // "tenants".Length + 1 = 8 skips the prefix and its colon: "tenants:a,b" leaves "a,b".
        if (!TryParseTenantIds(target[("tenants".Length + 1)..], out var tenantIds))
        {
            rule = null!;
            return false;
        }

        rule = new TenantPermissionRule(WorkflowApiPermissionsParser.Invert(effect), tenantIds);
        return true;
    }

    internal static string Serialize(Effect defaultEffect, IEnumerable<string> tenantIds)
    {
        var ids = tenantIds.ToArray();

        // An empty id list writes the bare "tenants" form with the effect unchanged. Otherwise the
        // effect is inverted, mirroring TryCreate.
        return ids.Length == 0
            ? Serialize("tenants", defaultEffect)
            : Serialize($"tenants:{SerializeTenantIds(ids)}", WorkflowApiPermissionsParser.Invert(defaultEffect));
    }

    private static bool TryParseTenantIds(string value, out string[] tenantIds)
    {
        if (!WorkflowApiPermissionsParser.TryParseDelimitedValues(value, ",", out var parsed))
        {
            tenantIds = [];
            return false;
        }

        // Empty entries are dropped and repeats collapsed. The length check below then rejects
        // inputs like "a,,b" or "a,a".
        tenantIds = parsed
            .Where(tenantId => !string.IsNullOrEmpty(tenantId))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Every remaining id must also pass TenantRegistry.ValidateTenantId.
        return tenantIds.Length == parsed.Length && tenantIds.All(tenantId => TenantRegistry.ValidateTenantId(tenantId));
    }

    private static string SerializeTenantIds(IEnumerable<string> tenantIds)
    {
        return string.Join(",", tenantIds.Select(SerializeTenantId));
    }

    private static string SerializeTenantId(string tenantId)
    {
        return SerializeTenantId(tenantId.AsSpan());
    }

    private static string SerializeTenantId(ReadOnlySpan<char> tenantId)
    {
        // Quoted form wraps the id in double quotes and doubles inner quotes, so a"b becomes
        // "a""b".
        return RequiresTenantIdQuoting(tenantId)
            ? $"\"{tenantId.ToString().Replace("\"", "\"\"", StringComparison.Ordinal)}\""
            : tenantId.ToString();
    }

    private static bool RequiresTenantIdQuoting(ReadOnlySpan<char> tenantId)
    {
        foreach (var character in tenantId)
        {
            // These characters clash with the list separator, the prefix colon or the quote
            // syntax, so any one of them forces quoting.
            if (character is '\n' or '\r' or '"' or ',' or ':')
            {
                return true;
            }
        }

        return false;
    }
}
