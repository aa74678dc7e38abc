/*
 * Fluent builder that holds operation and tenant permission state and serializes it through the
 * parser's BuildValue. An operation policy (AllowAllOperations or DenyAllOperations) must be
 * chosen before Allow or Deny can add per-target overrides, and choosing a policy again clears
 * those overrides. The tenant methods set a default effect plus a normalized exception list.
 * SetValue replaces all state from a parsed string.
 */
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Api.Services;

internal sealed class WorkflowApiPermissionsBuilder : IWorkflowApiOperationPermissionsBuilder, IWorkflowApiPermissionsBuilder
{
    private readonly WorkflowApiPermissionsParser _parser;
    private readonly Dictionary<string, Effect> _operationTargetEffects = new(StringComparer.Ordinal);
    private Effect? _operationDefaultEffect;
    private Effect? _tenantDefaultEffect;
    private string[] _tenantExceptions = [];

    public WorkflowApiPermissionsBuilder(WorkflowApiPermissionsParser parser)
    {
        _parser = parser;
    }

    internal WorkflowApiPermissionsBuilder(string[] operationIds)
        : this(new WorkflowApiPermissionsParser(operationIds))
    {
    }

    internal static WorkflowApiPermissionsBuilder Create(
        WorkflowApiPermissionsParser parser,
        string? value = null)
    {
        var builder = new WorkflowApiPermissionsBuilder(parser);
        // A null value leaves the builder empty, and GetValue then serializes it as an empty
        // string.
        if (value != null)
        {
            builder.SetValue(value);
        }

        return builder;
    }

    public IWorkflowApiOperationPermissionsBuilder AllowAllOperations()
    {
        _operationDefaultEffect = Effect.Allow;
        _operationTargetEffects.Clear();
        return this;
    }

    public IWorkflowApiOperationPermissionsBuilder DenyAllOperations()
    {
        _operationDefaultEffect = Effect.Deny;
        _operationTargetEffects.Clear();
        return this;
    }

    public IWorkflowApiPermissionsBuilder AllowAllTenants()
    {
        _tenantDefaultEffect = Effect.Allow;
        _tenantExceptions = [];
        return this;
    }

    public IWorkflowApiPermissionsBuilder AllowAllTenantsExcept(params string[] tenantIds)
    {
        return AllowAllTenantsExcept((IEnumerable<string>)tenantIds);
    }

    public IWorkflowApiPermissionsBuilder AllowAllTenantsExcept(IEnumerable<string> tenantIds)
    {
        // Normalization runs before the default effect changes, so an invalid tenant ID throws and
        // leaves the builder's tenant state unchanged.
        _tenantExceptions = _parser.NormalizeTenantIds(tenantIds);
        _tenantDefaultEffect = Effect.Allow;
        return this;
    }

    public IWorkflowApiPermissionsBuilder DenyAllTenants()
    {
        _tenantDefaultEffect = Effect.Deny;
        _tenantExceptions = [];
        return this;
    }

    public IWorkflowApiPermissionsBuilder DenyAllTenantsExcept(params string[] tenantIds)
    {
        return DenyAllTenantsExcept((IEnumerable<string>)tenantIds);
    }

    public IWorkflowApiPermissionsBuilder DenyAllTenantsExcept(IEnumerable<string> tenantIds)
    {
        // Normalization comes first here too, so a failure leaves the previous tenant policy in
        // place.
        _tenantExceptions = _parser.NormalizeTenantIds(tenantIds);
        _tenantDefaultEffect = Effect.Deny;
        return this;
    }

    public IWorkflowApiPermissionsBuilder SetValue(string value)
    {
        var parsedValue = _parser.ParseValue(value);

        _operationDefaultEffect = parsedValue.OperationDefaultEffect;
        // Target overrides are replaced, not merged, so nothing set by earlier calls survives.
        _operationTargetEffects.Clear();
        foreach (var (target, effect) in parsedValue.OperationTargetEffects)
        {
            _operationTargetEffects[target] = effect;
        }

        _tenantDefaultEffect = parsedValue.TenantDefaultEffect;
        _tenantExceptions = parsedValue.TenantExceptions;

        return this;
    }

    public bool ValidateValue(string value)
    {
        // Checks syntax and known targets without changing builder state.
        return _parser.TryParseValue(value, out _);
    }

    public string GetValue()
    {
        return _parser.BuildValue(
            _operationDefaultEffect,
            _operationTargetEffects,
            _tenantDefaultEffect,
            _tenantExceptions);
    }

    public IWorkflowApiOperationPermissionsBuilder Allow(params string[] targets)
    {
        return Allow((IEnumerable<string>)targets);
    }

    public IWorkflowApiOperationPermissionsBuilder Allow(IEnumerable<string> targets)
    {
        return AddRules(targets, Effect.Allow);
    }

    public IWorkflowApiOperationPermissionsBuilder Deny(params string[] targets)
    {
        return Deny((IEnumerable<string>)targets);
    }

    public IWorkflowApiOperationPermissionsBuilder Deny(IEnumerable<string> targets)
    {
        return AddRules(targets, Effect.Deny);
    }

    private IWorkflowApiOperationPermissionsBuilder AddRules(IEnumerable<string> targets, Effect effect)
    {
        // Overrides need a chosen default, and the parser likewise rejects target rules that have
        // no root rule.
        if (_operationDefaultEffect == null)
        {
            throw new InvalidOperationException("Operation permissions policy is not selected.");
        }

        foreach (var target in targets)
        {
            // The parser canonicalizes each target and throws for unknown ones. A repeated target
            // takes the last effect given: Allow(x) followed by Deny(x) leaves x denied.
            _operationTargetEffects[_parser.NormalizeOperationTarget(target)] = effect;
        }

        return this;
    }
}
