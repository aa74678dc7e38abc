/*
 * Converts between the semicolon-delimited permission string and two parsed forms: ParsedValue for
 * the builder and a PermissionRule array for authorization. Both forms come from a single pass in
 * TryParseValueCore. That pass splits the string with quote-aware delimited parsing and builds
 * each rule against the set of known operation IDs. It also enforces at most one root operation
 * rule, at most one tenant rule, and no target rules without a root. BuildValue writes the reverse
 * form in a fixed order, so equal permission sets serialize identically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using RenvoVio.Workflow.Api.Exceptions;

namespace RenvoVio.Workflow.Api.Services;

internal sealed class WorkflowApiPermissionsParser
{
    internal const string OperationPrefix = "workflow-api";
    internal const string TenantPrefix = "tenants";

    private readonly IReadOnlySet<string> _operationIds;

    public WorkflowApiPermissionsParser(OperationProvider operationProvider)
        : this(operationProvider.Ids)
    {
    }

    internal WorkflowApiPermissionsParser(IEnumerable<string> operationIds)
    {
        ArgumentNullException.ThrowIfNull(operationIds);

        // Operation IDs are compared ordinally, so matching is case-sensitive.
        _operationIds = operationIds.ToHashSet(StringComparer.Ordinal);
    }

    public string BuildValue(
        Effect? operationDefaultEffect,
        IReadOnlyDictionary<string, Effect> operationTargetEffects,
        Effect? tenantDefaultEffect,
        string[] tenantExceptions)
    {
        var rules = new List<string>();
        // Output order is the root operation rule, then target rules by ordinal key, then the
        // tenant rule. For example, default Allow with targets b=Deny and a=Allow yields the root
        // rule, then a, then b.
        if (operationDefaultEffect != null)
        {
            rules.Add(PermissionRule.Serialize(OperationPrefix, operationDefaultEffect.Value));
        }

        rules.AddRange(operationTargetEffects
            .OrderBy(rule => rule.Key, StringComparer.Ordinal)
            .ThenBy(rule => rule.Value)
            .Select(rule => PermissionRule.Serialize(rule.Key, rule.Value)));

        if (tenantDefaultEffect != null)
        {
            rules.Add(TenantPermissionRule.Serialize(tenantDefaultEffect.Value, tenantExceptions));
        }

        // No rules at all produce an empty string, which parses back to an empty value.
        return string.Join(";", rules);
    }

    public bool TryParseValue(string value, out ParsedValue parsedValue)
    {
        return TryParseValueCore(value, out parsedValue, out _);
    }

    public ParsedValue ParseValue(string value)
    {
        if (!TryParseValue(value, out var parsedValue))
        {
            throw new InvalidPermissionsValueException(value);
        }

        return parsedValue;
    }

    public bool TryParseRules(string value, out PermissionRule[] rules)
    {
        return TryParseValueCore(value, out _, out rules);
    }

    public PermissionRule[] ParseRules(string value)
    {
        if (!TryParseRules(value, out var rules))
        {
            throw new InvalidPermissionsValueException(value);
        }

        return rules;
    }

    public string NormalizeOperationTarget(string target)
    {
        // Only the created rule's target is used, as the canonical form. An unknown target throws
        // PermissionTargetNotFoundException.
        if (OperationPermissionRule.TryCreate(target, _operationIds, Effect.Allow, out var rule))
        {
            return rule!.Target;
        }

        throw new PermissionTargetNotFoundException(target);
    }

    public string[] NormalizeTenantIds(IEnumerable<string> tenantIds)
    {
        // Each ID is validated before deduplication. Duplicates are dropped ordinally and
        // first-occurrence order is kept, so [b, a, b] becomes [b, a].
        return tenantIds
            .Select(tenantId =>
            {
                TenantRegistry.EnsureTenantIdCorrect(tenantId, false);
                return tenantId;
            })
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    internal static bool TryParseDelimitedValues(string value, string delimiter, out string[] fields)
    {
        try
        {
            // Quoted fields may contain the delimiter, and whitespace is kept as written.
            using var parser = new TextFieldParser(new StringReader(value))
            {
                HasFieldsEnclosedInQuotes = true,
                TrimWhiteSpace = false
            };
            parser.SetDelimiters(delimiter);

            var parsedFields = parser.ReadFields();
            // Exactly one record is accepted. Empty input, or text left over after the first
            // record, fails.
            if (parsedFields == null || !parser.EndOfData)
            {
                fields = [];
                return false;
            }

            fields = parsedFields;
            return true;
        }
        catch (MalformedLineException)
        {
            // A malformed quoted field, such as an unclosed quote, fails the parse instead of
            // throwing.
            fields = [];
            return false;
        }
    }

    internal static Effect Invert(Effect effect)
    {
        // Any effect other than Allow maps to Allow.
        return effect == Effect.Allow ? Effect.Deny : Effect.Allow;
    }

    private bool TryParseValueCore(
        string value,
        out ParsedValue parsedValue,
        out PermissionRule[] rules)
    {
        parsedValue = default;
        rules = [];

        // A blank value is valid and means no rules, which the authorization code treats as
        // denying everything.
        if (string.IsNullOrWhiteSpace(value))
        {
            parsedValue = new ParsedValue(null, new Dictionary<string, Effect>(StringComparer.Ordinal), null, []);
            return true;
        }

        if (!TrySplitRules(value, out var values))
        {
            return false;
        }

        Effect? operationDefaultEffect = null;
        Effect? tenantDefaultEffect = null;
        var operationTargetEffects = new Dictionary<string, Effect>(StringComparer.Ordinal);
        var tenantExceptions = Array.Empty<string>();
        var hasTenantPolicy = false;
        // parsedRules keeps first-seen order, and operationRuleIndexes maps each target to its
        // slot so that a duplicate replaces the earlier rule in place.
        var parsedRules = new List<PermissionRule>(values.Length);
        var operationRuleIndexes = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var ruleValue in values)
        {
            if (!PermissionRule.TryCreate(ruleValue, _operationIds, out var rule))
            {
                return false;
            }

            switch (rule.Type)
            {
                case PermissionRuleType.Operation:
                {
                    var operationRule = (OperationPermissionRule)rule;
                    if (operationRule.IsRootRule)
                    {
                        // A second root rule makes the whole value invalid.
                        if (operationDefaultEffect != null)
                        {
                            return false;
                        }

                        parsedRules.Add(operationRule);
                        operationDefaultEffect = operationRule.Effect;
                        break;
                    }

                    // Duplicate targets are merged rather than rejected, with deny winning. For
                    // example, a=Allow followed by a=Deny keeps the deny rule at a's first
                    // position.
                    if (operationRuleIndexes.TryGetValue(operationRule.Target, out var existingRuleIndex))
                    {
                        operationRule = ResolveDuplicateOperationRule(
                            (OperationPermissionRule)parsedRules[existingRuleIndex],
                            operationRule);
                        parsedRules[existingRuleIndex] = operationRule;
                    }
                    else
                    {
                        operationRuleIndexes.Add(operationRule.Target, parsedRules.Count);
                        parsedRules.Add(operationRule);
                    }

                    operationTargetEffects[operationRule.Target] = operationRule.Effect;
                    break;
                }
                case PermissionRuleType.Tenant:
                {
                    // A second tenant rule makes the value invalid.
                    if (hasTenantPolicy)
                    {
                        return false;
                    }

                    var tenantRule = (TenantPermissionRule)rule;
                    parsedRules.Add(tenantRule);
                    tenantDefaultEffect = tenantRule.DefaultEffect;
                    tenantExceptions = tenantRule.TenantIds.ToArray();
                    hasTenantPolicy = true;
                    break;
                }
            }
        }

        // Target overrides without a root default are invalid, which matches the builder's
        // requirement.
        if (operationTargetEffects.Count > 0 && operationDefaultEffect == null)
        {
            return false;
        }

        parsedValue = new ParsedValue(
            operationDefaultEffect,
            operationTargetEffects,
            tenantDefaultEffect,
            tenantExceptions);
        rules = parsedRules.ToArray();

        return true;
    }

    private static OperationPermissionRule ResolveDuplicateOperationRule(
        OperationPermissionRule firstRule,
        OperationPermissionRule secondRule)
    {
        // Deny wins whichever rule comes first. When both rules allow, the later one is kept.
        return firstRule.Effect == Effect.Deny ? firstRule : secondRule;
    }

    private static bool TrySplitRules(string value, out string[] rules)
    {
        // Empty fields are rejected, so a;;b or a trailing semicolon fails.
        return TryParseDelimitedValues(value, ";", out rules)
            && rules.Length > 0
            && rules.All(rule => rule.Length > 0);
    }

    internal static string SerializeRule(string value)
    {
        // Values with no semicolon, quote or line break are written bare. Any other value is
        // wrapped in quotes with inner quotes doubled, so a"b becomes "a""b".
        if (!RequiresRuleQuoting(value))
        {
            return value;
        }

        return $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }

    private static bool RequiresRuleQuoting(string value)
    {
        return value.IndexOfAny([';', '"', '\r', '\n']) >= 0;
    }
}
