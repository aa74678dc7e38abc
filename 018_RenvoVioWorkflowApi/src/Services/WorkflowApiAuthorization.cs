/*
 * Decides whether a principal may call a Workflow API operation and, in multi-tenant setups,
 * whether it may reach a tenant. Rules come from the principal's single WorkflowApiPermissions
 * claim, parsed by WorkflowApiPermissionsParser. The operation check runs first, and the tenant
 * check runs only when the current request's tenant snapshot is not single-tenant.
 * HttpContextHasAccess resolves the tenant from the request, while HasAccess takes an explicit
 * tenant ID that must exist in the snapshot. A missing claim yields no rules, so every check
 * denies.
 */
using System;
using System.Linq;
using System.Security.Claims;
using RenvoVio.Workflow.Api.Exceptions;

namespace RenvoVio.Workflow.Api.Services;

internal sealed class WorkflowApiAuthorization
{
    private readonly WorkflowApiPermissionsParser _parser;
    private readonly IWorkflowTenantLocator _tenantLocator;

    public WorkflowApiAuthorization(
        WorkflowApiPermissionsParser parser,
        IWorkflowTenantLocator tenantLocator)
    {
        _parser = parser;
        _tenantLocator = tenantLocator;
    }

    public bool HttpContextHasAccess(ClaimsPrincipal principal, string operationId)
    {
        var rules = GetRules(principal);
        // Operation access is checked before the tenant locator is touched, so a denied operation
        // never needs a resolvable tenant.
        if (!HasOperationAccess(rules, operationId))
        {
            return false;
        }

        if (_tenantLocator.GetHttpContextWorkflowTenantSnapshot().IsSingleTenant)
        {
            return true;
        }

        return HasCurrentTenantAccess(rules);
    }

    private bool HasCurrentTenantAccess(PermissionRule[] rules)
    {
        // A missing, malformed or unknown tenant ID counts as a denial. Other exceptions, such as
        // an unavailable HTTP context, propagate to the caller.
        try
        {
            var tenantId = _tenantLocator.GetHttpContextWorkflowTenantId();
            return RulesAllowTenantAccess(rules, tenantId);
        }
        catch (WorkflowTenantIdNotProvidedException)
        {
            return false;
        }
        catch (InvalidTenantIdException)
        {
            return false;
        }
        catch (WorkflowTenantNotFoundException)
        {
            return false;
        }
    }

    public bool HasAccess(
        ClaimsPrincipal principal,
        string operationId,
        string tenantId)
    {
        var rules = GetRules(principal);
        if (!HasOperationAccess(rules, operationId))
        {
            return false;
        }

        var snapshot = _tenantLocator.GetHttpContextWorkflowTenantSnapshot();
        // The tenant must exist in the snapshot even in single-tenant mode, where the rule check
        // is then skipped.
        if (!snapshot.TenantIds.Contains(tenantId))
        {
            return false;
        }

        return snapshot.IsSingleTenant
            || RulesAllowTenantAccess(rules, tenantId);
    }

    private PermissionRule[] GetRules(ClaimsPrincipal principal)
    {
        var effectiveClaims = principal.FindAll("WorkflowApiPermissions").ToArray();
        // More than one claim is rejected outright rather than merged.
        if (effectiveClaims.Length > 1)
        {
            throw new InvalidPermissionsClaimException(
                "Multiple Workflow API permissions claims are not supported.");
        }

        var permissionsClaim = effectiveClaims.Length == 0
            ? null
            : effectiveClaims[0];

        return permissionsClaim == null
            ? []
            : _parser.ParseRules(permissionsClaim.Value);
    }

    private static bool HasOperationAccess(PermissionRule[] rules, string operationId)
    {
        // Among the rules that give an answer for this operation, the most specific wins. The
        // ordering is stable, so ties go to the earlier rule. For example, a broader allow and a
        // more specific deny yield false. If no rule answers, the result is false.
        return rules
            .Where(rule => rule.Type == PermissionRuleType.Operation)
            .Cast<OperationPermissionRule>()
            .Select(rule => new
            {
                rule.Specificity,
                Allowed = rule.IsOperationAllowed(operationId)
            })
            .Where(rule => rule.Allowed.HasValue)
            .OrderByDescending(rule => rule.Specificity)
            .Select(rule => rule.Allowed)
            .FirstOrDefault() ?? false;
    }

    private static bool RulesAllowTenantAccess(PermissionRule[] rules, string tenantId)
    {
        // SingleOrDefault throws on more than one tenant rule, and the parser already rejects such
        // values. With no tenant rule, every tenant is denied.
        var tenantRule = rules
            .Where(rule => rule.Type == PermissionRuleType.Tenant)
            .Cast<TenantPermissionRule>()
            .SingleOrDefault();
        return tenantRule?.IsTenantAllowed(tenantId) ?? false;
    }
}
