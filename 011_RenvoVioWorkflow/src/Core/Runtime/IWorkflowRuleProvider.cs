using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Supplies the rules named by actors: checks an identity against a rule and lists the
    /// identities a rule admits. Each rule is either sync or async for checking, and separately for
    /// listing identities.
    /// </summary>
    public interface IWorkflowRuleProvider
    {
        /// <summary>
        /// Names of the rules this provider implements for the scheme.
        /// </summary>
        List<string> GetRules(string schemeCode, NamesSearchType namesSearchType);

        /// <summary>
        /// Sync check; used when IsCheckAsync returns false for the rule.
        /// </summary>
        bool Check(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter);

        /// <summary>
        /// Async check; used when IsCheckAsync returns true for the rule.
        /// </summary>
        Task<bool> CheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token);

        /// <summary>
        /// Sync list of identities; used when IsGetIdentitiesAsync returns false for the rule.
        /// </summary>
        IEnumerable<string> GetIdentities(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter);

        /// <summary>
        /// Async list of identities; used when IsGetIdentitiesAsync returns true for the rule.
        /// </summary>
        Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token);

        /// <summary>
        /// Whether the rule is checked by CheckAsync rather than Check.
        /// </summary>
        bool IsCheckAsync(string ruleName, string schemeCode);

        /// <summary>
        /// Whether the rule lists identities by GetIdentitiesAsync rather than GetIdentities.
        /// </summary>
        bool IsGetIdentitiesAsync(string ruleName, string schemeCode);
    }
}
