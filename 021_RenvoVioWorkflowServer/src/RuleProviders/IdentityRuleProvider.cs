/*
 * Implements workflow rules with two named checks, one matching a single user and one matching a
 * role. Each rule pairs a check function with an identity-listing function, both stored in a
 * dictionary under the rule's name. CheckAsync and GetIdentitiesAsync look up the rule by name and
 * delegate to it, while the synchronous variants always throw. User lookups run within the process
 * instance's tenant: by email first, then by login.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.BasicsPlugin;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.RuleProviders;

public class IdentityRuleProvider : IWorkflowRuleProvider
{
    private class RuleFunction
    {
        public Func<ProcessInstance, WorkflowRuntime, string, Task<IEnumerable<string>>> GetIdentitiesFunction { get; set; }
        public Func<ProcessInstance, WorkflowRuntime, string, string, Task<bool>> CheckFunction { get; set; }
    }

    /// <summary>
    /// Maps a rule name to its functions. GetRules returns these keys, and the async entry points
    /// dispatch through the same keys.
    /// </summary>
    private readonly Dictionary<string, RuleFunction> _rules = new();

    public IdentityRuleProvider()
    {
        _rules.Add("CheckUser", new RuleFunction { CheckFunction = CheckUser, GetIdentitiesFunction = GetUserIdentities });
        _rules.Add(RulesAsyncBasicPlugin.AWF_CHECK_ROLE.ToString(), new RuleFunction { CheckFunction = CheckRole, GetIdentitiesFunction = GetRoleIdentities });
    }

    /// <summary>
    /// Resolves the parameter to exactly one user and returns that user's Id as its only identity.
    /// An unknown login or email throws instead of returning an empty list.
    /// </summary>
    public async Task<IEnumerable<string>> GetUserIdentities(ProcessInstance processInstance,
                                                              WorkflowRuntime runtime,
                                                              string parameter)
    {
        var user = await GetUserByEmailOrLoginAsync(processInstance, runtime, parameter).ConfigureAwait(false);
        return new List<string>() { user.Id.ToString() };
    }

    /// <summary>
    /// An identity that does not parse as a Guid fails immediately, before any database lookup.
    /// Otherwise it matches only when it equals the Id of the user found by email or login.
    /// </summary>
    public async Task<bool> CheckUser(ProcessInstance processInstance,
                                       WorkflowRuntime runtime,
                                       string identityId,
                                       string parameter)
    {
        if (!Guid.TryParse(identityId, out var id))
        {
            return false;
        }

        var user = await GetUserByEmailOrLoginAsync(processInstance, runtime, parameter).ConfigureAwait(false);

        return id == user.Id;
    }

    /// <summary>
    /// Queries users by role and process tenant, then filters again so that only users whose Roles
    /// contain the parameter exactly are returned, as Id strings.
    /// </summary>
    public async Task<IEnumerable<string>> GetRoleIdentities(ProcessInstance processInstance,
                                                              WorkflowRuntime runtime,
                                                              string parameter)
    {
        var find = new UserFilter() { Role = parameter, TenantId = processInstance.TenantId };
        var users = await DatabaseOperations.GetUsersAsync(runtime, find).ConfigureAwait(false);
        return users.Where(u => u.Roles.Contains(parameter)).Select(u => u.Id.ToString());
    }

    public async Task<bool> CheckRole(ProcessInstance processInstance,
                                       WorkflowRuntime runtime,
                                       string identityId,
                                       string parameter)
    {
        if (string.IsNullOrEmpty(identityId))
        {
            return false;
        }

        if (!Guid.TryParse(identityId, out var id))
        {
            return false;
        }

        var user = await DatabaseOperations.GetUserAsync(runtime, id).ConfigureAwait(false);
        if (user == null)
        {
            return false;
        }

        // A process with a tenant accepts only users of that same tenant.
        return user.Roles.Contains(parameter)
               && (string.IsNullOrWhiteSpace(processInstance.TenantId) || user.TenantId == processInstance.TenantId);
    }

    /// <summary>
    /// Looks the parameter up as an email first and falls back to a login lookup, in both cases
    /// within the process tenant. If neither lookup finds a user, it throws.
    /// </summary>
    private async Task<User> GetUserByEmailOrLoginAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string parameter)
    {
        var user = await DatabaseOperations.GetUserByEmailAsync(runtime, parameter, processInstance.TenantId).ConfigureAwait(false);
        if (user == null)
        {
            user = await DatabaseOperations.GetUserByLoginAsync(runtime, parameter, processInstance.TenantId).ConfigureAwait(false)
                   ?? throw new Exception($"UserGet: Unknown login/email {parameter}");
        }

        return user;
    }

    /// <summary>
    /// The same two rule names are returned whatever the scheme code or search type.
    /// </summary>
    public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType)
    {
        return _rules.Keys.ToList();
    }

    /// <summary>
    /// Synchronous checks are not supported. IsCheckAsync always returns true so callers use
    /// CheckAsync instead.
    /// </summary>
    public bool Check(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter)
    {
        throw new NotSupportedException();
    }

    public Task<bool> CheckAsync(ProcessInstance processInstance,
                                  WorkflowRuntime runtime,
                                  string identityId,
                                  string ruleName,
                                  string parameter,
                                  CancellationToken token)
    {
        // Unknown rule names throw NotSupportedException rather than returning false.
        return _rules.ContainsKey(ruleName)
            ? _rules[ruleName].CheckFunction(processInstance, runtime, identityId, parameter)
            : throw new NotSupportedException();
    }

    public IEnumerable<string> GetIdentities(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter)
    {
        throw new NotSupportedException();
    }

    public Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance,
                                                         WorkflowRuntime runtime,
                                                         string ruleName,
                                                         string parameter,
                                                         CancellationToken token)
    {
        return _rules.ContainsKey(ruleName)
            ? _rules[ruleName].GetIdentitiesFunction(processInstance, runtime, parameter)
            : throw new NotSupportedException();
    }

    /// <summary>
    /// Both methods return true for every rule and scheme, which routes every call to the async
    /// members.
    /// </summary>
    public bool IsCheckAsync(string ruleName, string schemeCode)
    {
        return true;
    }

    public bool IsGetIdentitiesAsync(string ruleName, string schemeCode)
    {
        return true;
    }
}
