/*
 * Evaluates authorization rules for workflow process instances. It checks whether one identity
 * satisfies a named rule, lists the identities that satisfy a rule, and applies a transition's
 * Allow and Restrict restrictions to either decide access or compute the permitted identities.
 * Each rule lookup chooses between the runtime's rule provider and the scheme's code actions,
 * according to the runtime's execution search order setting. Actor parameters are either literal
 * values or expressions that are compiled and invoked against the process instance, with
 * non-string results serialized. A small factory alongside it builds an activity executor for each
 * execution request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Bus;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Execution
{
    /// <summary>
    /// Holds the runtime and creates a new ActivityExecutor for every request, so no executor state
    /// carries over between calls.
    /// </summary>
    internal class ActivityExecutorFactory
    {
        public WorkflowRuntime Runtime { get; }

        public ActivityExecutorFactory(WorkflowRuntime runtime)
        {
            Runtime = runtime;
        }

        /// <summary>
        /// Binds the request and cancellation token to a fresh executor and returns that executor's
        /// response.
        /// </summary>
        public async Task<ExecutionResponse> Execute(ExecutionRequest executionRequest, CancellationToken token)
        {
            var activityExecutor = new ActivityExecutor(Runtime, executionRequest, token);
            return await activityExecutor.Execute().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every lookup goes through the owning runtime: its settings pick the search order, its
    /// RuleProvider supplies provider rules, and its logger records actor expression failures.
    /// </summary>
    internal sealed class AuthorizationRuleExecutor
    {
        private readonly WorkflowRuntime _runtimeOwner;

        public AuthorizationRuleExecutor(WorkflowRuntime runtimeOwner)
        {
            _runtimeOwner = runtimeOwner;
        }
        
        /// <summary>
        /// The parameter is substituted once, before any lookup, and both local functions at the
        /// end of the method reuse that substituted value. A rule that neither source implements
        /// throws NotImplementedException.
        /// </summary>
        public async Task<bool> CheckIdentityAsync(ProcessInstance processInstance, string identityId, string ruleName, string parameter, CancellationToken token)
        {
            var scheme = processInstance?.ProcessScheme;
            
            var schemeCode = processInstance?.GetSchemeCodeForActionCall();
            
            var (substitutedParameter, _) = await SubstitutionsProcessor.SubstituteAsync(parameter, processInstance).ConfigureAwait(false);

            // Provider-first order: the provider is used whenever it lists the rule for this
            // scheme code, and scheme code actions are tried only if it does not.
            if (_runtimeOwner.Settings.ExecutionSearchOrder.IsProviderFirst())
            {
                if (_runtimeOwner.RuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
                {
                    return await CheckInProviderAsync(_runtimeOwner.RuleProvider).ConfigureAwait(false);
                }
                
                var (codeActionsInvoker, _) = await CodeActionUtils.GetCodeActionsInvokerForRuleCheckAsync(ruleName, _runtimeOwner, scheme).ConfigureAwait(false);
              
                if (codeActionsInvoker == null)
                    throw new NotImplementedException($"Rule with name {ruleName} is not implemented");
    
                return await CheckInSchemeAsync(codeActionsInvoker).ConfigureAwait(false);   
            }
            
            // Provider-last order is the reverse: a scheme code action invoker wins, and the
            // provider is consulted only when none is found.
            if (_runtimeOwner.Settings.ExecutionSearchOrder.IsProviderLast())
            {
                var (codeActionsInvoker, _) = await CodeActionUtils.GetCodeActionsInvokerForRuleCheckAsync(ruleName, _runtimeOwner, scheme).ConfigureAwait(false);
              
                if (codeActionsInvoker != null)
                {
                    return await CheckInSchemeAsync(codeActionsInvoker).ConfigureAwait(false);    
                }
                
                if (_runtimeOwner.RuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
                {
                    return await CheckInProviderAsync(_runtimeOwner.RuleProvider).ConfigureAwait(false);
                }
                throw new NotImplementedException($"Rule with name {ruleName} is not implemented");
            }

            // In any other order, the second tuple value decides precedence. If local prevails
            // over global and the invoker is not the default one, it is used before the provider.
            // If local does not prevail and the invoker is the default one, it is also used first.
            // In the two remaining combinations the provider is tried first.
            var (codeActionsInvoker1, isDefaultInvoker)
                    = await CodeActionUtils.GetCodeActionsInvokerForRuleCheckAsync(ruleName, _runtimeOwner, scheme).ConfigureAwait(false);
                
            if (codeActionsInvoker1 != null &&
                    (_runtimeOwner.Settings.ExecutionSearchOrder.IsLocalPrevailGlobal() && !isDefaultInvoker ||
                     !_runtimeOwner.Settings.ExecutionSearchOrder.IsLocalPrevailGlobal() && isDefaultInvoker))
            {
                return await CheckInSchemeAsync(codeActionsInvoker1).ConfigureAwait(false);
            }
                  
            if (_runtimeOwner.RuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
            {
                return await CheckInProviderAsync(_runtimeOwner.RuleProvider).ConfigureAwait(false);
            }
                
            // The invoker was found but not preferred, and the provider does not list the rule, so
            // the invoker is used as the last resort.
            if (codeActionsInvoker1 != null)
            {
                return await CheckInSchemeAsync(codeActionsInvoker1).ConfigureAwait(false); 
            }

            throw new NotImplementedException($"Rule with name {ruleName} is not implemented");

            // Picks async or sync invocation for each rule. Only the async path receives the
            // cancellation token.
            async Task<bool> CheckInSchemeAsync(CodeActionsInvoker invoker) => invoker.IsCheckRuleAsync(ruleName)
                ? await invoker.InvokeRuleCheckAsync(ruleName, processInstance, _runtimeOwner, identityId, substitutedParameter, token).ConfigureAwait(false)
                : invoker.InvokeRuleCheck(ruleName, processInstance, _runtimeOwner, identityId, substitutedParameter);
            
            // Same async or sync choice on the provider side, keyed by rule name and scheme code.
            async Task<bool> CheckInProviderAsync(IWorkflowRuleProvider ruleProvider) => ruleProvider.IsCheckAsync(ruleName, schemeCode)
                ? await ruleProvider.CheckAsync(processInstance, _runtimeOwner, identityId, ruleName, substitutedParameter, token).ConfigureAwait(false)
                : ruleProvider.Check(processInstance, _runtimeOwner, identityId, ruleName, substitutedParameter);
        }

        /// <summary>
        /// The actor's resolved value becomes the rule parameter, so it still passes through
        /// parameter substitution inside CheckIdentityAsync.
        /// </summary>
        public async Task<bool> CheckActorIdentityAsync(ProcessInstance processInstance, string identityId, ActorDefinition actor, CancellationToken token)
        {
            var actorValue = await ResolveActorValueAsync(processInstance, actor).ConfigureAwait(false);

            return await CheckIdentityAsync(processInstance, identityId, actor.Rule, actorValue, token).ConfigureAwait(false);
        }

        /// <summary>
        /// A transition without restrictions is open to everyone. A non-null calculatedChecks
        /// dictionary is read and filled as a cache keyed by identity, rule and resolved actor
        /// value, so callers can share results across several transitions.
        /// </summary>
        public async Task<bool> ValidateActorAsync(ProcessInstance processInstance,
            string identityId,
            TransitionDefinition transition,
            Dictionary<Tuple<string, string, string>, bool> calculatedChecks = null,
            CancellationToken token = default)
        {
            if (!transition.Restrictions.Any()) return true;

            var restricts = new List<bool>();
            var allows = new List<bool>();
            // Each restriction is evaluated even when an earlier result already decides the
            // outcome. An unknown restriction type throws.
            foreach (var restrictionDefinition in transition.Restrictions)
            {
                var check = await CalculateOrGetIfExist(calculatedChecks, processInstance, identityId, restrictionDefinition.Actor, token).ConfigureAwait(false);
                switch (restrictionDefinition.Type)
                {
                    case RestrictionType.Allow:
                        allows.Add(check);
                        break;
                    case RestrictionType.Restrict:
                        restricts.Add(check);
                        break;
                    default: 
                        throw new ArgumentOutOfRangeException(restrictionDefinition.Type.ToString());
                }
            }

            // Example: allows [true, false] fail under And but pass under Or. Restricts [false,
            // true] under Or give Any = true, which is compared with false, so access is denied.
            return CheckRestrictions(allows, transition.AllowConcatenationType) &&
                   CheckRestrictions(restricts, transition.RestrictConcatenationType, false);
        }

        /// <summary>
        /// Compares the aggregate with isAllow, so an Allow set passes when its aggregate is true
        /// and a Restrict set passes only when its aggregate is false. An empty set always passes.
        /// </summary>
        private static bool CheckRestrictions(IReadOnlyCollection<bool> restrictions, ConcatenationType operand, bool isAllow = true)
        {
            if (restrictions.Count == 0) return true;
            return operand switch
            {
                ConcatenationType.And => restrictions.All(b => b) == isAllow,
                ConcatenationType.Or => restrictions.Any(b => b) == isAllow,
                _ => throw new ArgumentOutOfRangeException(operand.ToString())
            };
        }
        
        /// <summary>
        /// The actor value is resolved before the cache lookup, so expression actors are evaluated
        /// even on a cache hit. Tuple keys compare by value, so equal identity, rule and value
        /// strings share one entry.
        /// </summary>
        private async Task<bool> CalculateOrGetIfExist(IDictionary<Tuple<string, string, string>,bool> calculatedChecks, ProcessInstance processInstance, string identity, ActorDefinition actor, CancellationToken token)
        {
            var actorValue = await ResolveActorValueAsync(processInstance, actor).ConfigureAwait(false);

            var check = new Tuple<string, string, string>(identity, actor.Rule, actorValue);
                
            // Without a dictionary, nothing is cached and every call runs the rule.
            if (calculatedChecks == null) 
                return await CheckIdentityAsync(processInstance, identity, actor.Rule, actorValue, token).ConfigureAwait(false);

            if (calculatedChecks.TryGetValue(check, out var checkResult)) 
                return checkResult;
            
            checkResult = await CheckIdentityAsync(processInstance, identity, actor.Rule, actorValue, token).ConfigureAwait(false);
            calculatedChecks.Add(check, checkResult);

            return checkResult;
       }

        /// <summary>
        /// Uses the same source selection as CheckIdentityAsync, but for get-identities rules.
        /// Unlike the check path, it dereferences processInstance directly, so a null instance
        /// throws here.
        /// </summary>
        public async Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance, string ruleName, string parameter, CancellationToken token)
        {
            var (substitutedParameter, _) = await SubstitutionsProcessor.SubstituteAsync(parameter, processInstance).ConfigureAwait(false);
            
            var scheme = processInstance.ProcessScheme;
            
            var schemeCode = processInstance.GetSchemeCodeForActionCall();
            
            if (_runtimeOwner.Settings.ExecutionSearchOrder.IsProviderFirst())
            {
                if (_runtimeOwner.RuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
                {
                    return await GetInProviderAsync(_runtimeOwner.RuleProvider).ConfigureAwait(false);
                }
                
                var (codeActionsInvoker, _) = await CodeActionUtils.GetCodeActionsInvokerForRuleGetAsync(ruleName, _runtimeOwner, scheme).ConfigureAwait(false);
              
                if (codeActionsInvoker == null)
                    throw new NotImplementedException($"Rule with name {ruleName} is not implemented");
    
                return await GetInSchemeAsync(codeActionsInvoker).ConfigureAwait(false);   
            }
            
            if (_runtimeOwner.Settings.ExecutionSearchOrder.IsProviderLast())
            {
                var (codeActionsInvoker, _) = await CodeActionUtils.GetCodeActionsInvokerForRuleGetAsync(ruleName, _runtimeOwner, scheme).ConfigureAwait(false);
              
                if (codeActionsInvoker != null)
                {
                    return await GetInSchemeAsync(codeActionsInvoker).ConfigureAwait(false);    
                }
                
                if (_runtimeOwner.RuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
                {
                    return await GetInProviderAsync(_runtimeOwner.RuleProvider).ConfigureAwait(false);
                }
                throw new NotImplementedException($"Rule with name {ruleName} is not implemented");
            }

            // Precedence matches the check path: the invoker is used first only when local
            // prevails and the invoker is non-default, or when local does not prevail and the
            // invoker is the default one.
            var (codeActionsInvoker1, isDefaultInvoker) = await CodeActionUtils.GetCodeActionsInvokerForRuleGetAsync(ruleName, _runtimeOwner, scheme).ConfigureAwait(false);

            if (codeActionsInvoker1 != null &&
                    (_runtimeOwner.Settings.ExecutionSearchOrder.IsLocalPrevailGlobal() && !isDefaultInvoker ||
                    !_runtimeOwner.Settings.ExecutionSearchOrder.IsLocalPrevailGlobal() && isDefaultInvoker))
            {
                    return await GetInSchemeAsync(codeActionsInvoker1).ConfigureAwait(false);
            }
                  
            if (_runtimeOwner.RuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
            {
                return await GetInProviderAsync(_runtimeOwner.RuleProvider).ConfigureAwait(false);
            }
                
            if (codeActionsInvoker1 != null)
            {
                return await GetInSchemeAsync(codeActionsInvoker1).ConfigureAwait(false); 
            }

            throw new NotImplementedException($"Rule with name {ruleName} is not implemented");
            
            // Chooses async or sync invocation per rule, passing the token only to the async call.
            async Task<IEnumerable<string>> GetInSchemeAsync(CodeActionsInvoker codeActionsInvoker) => codeActionsInvoker.IsGetRuleAsync(ruleName)
                ? await codeActionsInvoker.InvokeRuleGetAsync(ruleName, processInstance, _runtimeOwner, substitutedParameter, token).ConfigureAwait(false)
                : codeActionsInvoker.InvokeRuleGet(ruleName, processInstance, _runtimeOwner, substitutedParameter);
            
            // Provider-side async or sync choice, keyed by rule name and scheme code.
            async Task<IEnumerable<string>> GetInProviderAsync(IWorkflowRuleProvider ruleProvider) => ruleProvider.IsGetIdentitiesAsync(ruleName, schemeCode)
                ? await ruleProvider.GetIdentitiesAsync(processInstance, _runtimeOwner, ruleName, substitutedParameter, token).ConfigureAwait(false)
                : ruleProvider.GetIdentities(processInstance, _runtimeOwner, ruleName, substitutedParameter);
        }

        /// <summary>
        /// Resolves the actor's value and uses it as the parameter of the actor's rule.
        /// </summary>
        private async Task<IEnumerable<string>> GetActorIdentitiesAsync(ProcessInstance processInstance, ActorDefinition actor, CancellationToken token)
        {
            var actorValue = await ResolveActorValueAsync(processInstance, actor).ConfigureAwait(false);

            return await GetIdentitiesAsync(processInstance, actor.Rule, actorValue, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Literal actors return their stored value unchanged. Expression actors are compiled
        /// through the scheme's expression manager and invoked against the process instance.
        /// </summary>
        private async Task<string> ResolveActorValueAsync(ProcessInstance processInstance, ActorDefinition actor)
        {
            if (!actor.IsValueExpression) 
                return actor.Value;

            object calculated = null;
            
            try
            {
                var exm = await ExpressionsUtils.GetExpressionManagerAsync(_runtimeOwner, processInstance.ProcessScheme).ConfigureAwait(false);
            
                calculated = await exm.CompileIfNotContainsAndInvokeAsync<object>(processInstance, actor.Value, false, "Expression").ConfigureAwait(false);    
            }
            catch (Exception ex)
            {
                var extendedParameters = new Dictionary<string, object>
                {
                    { "RuntimeId", _runtimeOwner.Id },
                    { "TenantId", processInstance.TenantId },
                    { "IdentityId", processInstance.IdentityId },
                    { "ImpersonatedIdentityId", processInstance.ImpersonatedIdentityId },
                    { "SchemeCode", processInstance.SchemeCode },
                    { "CurrentActivityName", processInstance.CurrentActivityName},
                    { "Name", actor.Name },
                    { "EventType", SchemeEventTypes.ActorExpressionExecutionError.ToString() },
                };

                _runtimeOwner.TryLogProcess(processInstance.ProcessId, $"Exception during compilation of the expression {actor.Value}", extendedParameters, ex:ex);
                throw new Exception(ex.Message, ex);
            }

            // String results are returned as they are, and any other result is serialized, for
            // example a list of identity ids.
            return calculated as string ?? ParametersSerializer.Serialize(calculated);
        }

        /// <summary>
        /// The same computation with no actor name filter.
        /// </summary>
        public async Task<IEnumerable<string>> GetActorsAsync(ProcessInstance processInstance, TransitionDefinition transition, CancellationToken token)
        {
            return await GetActorsAsync(processInstance, transition, null, token).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Unlike ValidateActorAsync, a transition without restrictions yields no identities here.
        /// </summary>
        public async Task<IEnumerable<string>> GetActorsAsync(ProcessInstance processInstance, TransitionDefinition transition, Func<string, bool> allowedActorsFilter, CancellationToken token)
        {
            if (!transition.Restrictions.Any()) return new List<string>();

            List<string> result = null;
            
            // If the filter rejects every Allow actor name, the method returns early with an empty
            // array. All() over no Allow restrictions is true, so a non-null filter with no Allow
            // restrictions also returns empty.
            if (allowedActorsFilter != null &&
                transition.Restrictions.Where(r => r.Type == RestrictionType.Allow).All(r => !allowedActorsFilter(r.Actor.Name)))
            {
                return Array.Empty<string>();
            }
            List<string> allowed;
            foreach (var r in transition.Restrictions.Where(r => r.Type == RestrictionType.Allow))
            {
                allowed = new List<string>();
                // The filter skips actors only under Or concatenation. Under And every Allow actor
                // is included, because skipping one would widen the intersection.
                if (allowedActorsFilter == null || transition.AllowConcatenationType != ConcatenationType.Or || allowedActorsFilter(r.Actor.Name))
                {
                    allowed.AddRange(await GetActorIdentitiesAsync(processInstance, r.Actor, token).ConfigureAwait(false));
                    // The first included actor seeds the result. With Allow actors A {u1, u2} and
                    // B {u2, u3}, And gives {u2} and Or gives {u1, u2, u3}, with duplicates
                    // removed.
                    result = result == null ?
                        allowed :
                        transition.AllowConcatenationType == ConcatenationType.And ?
                            result.Intersect(allowed).ToList() :
                            /*Or*/ result.Concat(allowed).Distinct().ToList();   
                }
            }

            // A null result means no Allow actor contributed, so nobody is permitted.
            if (result == null) return new List<string>();
            if (!result.Any()) return result;
            // Under Or, each restricted actor's identities are removed in turn, and the loop stops
            // early once nothing remains. For example, result {u1, u2} with R1 {u1} and R2 {u2}
            // ends up empty.
            if (transition.RestrictConcatenationType == ConcatenationType.Or)
            {
                foreach (var r in transition.Restrictions.Where(r => r.Type == RestrictionType.Restrict))
                {
                    var restricted = new List<string>();
                    // The reused allowed variable points at the same list as restricted, which the
                    // RemoveAll lambda captures.
                    allowed = restricted;
                    allowed.AddRange(await GetActorIdentitiesAsync(processInstance, r.Actor, token).ConfigureAwait(false));
                    result.RemoveAll(p => restricted.Contains(p));
                    if (!result.Any()) return result;
                }
            }
            else
            {
                // Under And, only identities common to every Restrict actor are removed. For
                // example, R1 {u1, u2} and R2 {u2} remove only u2.
                List<string> restricted = null;
                foreach (var r in transition.Restrictions.Where(r => r.Type == RestrictionType.Restrict))
                {
                    allowed = (await GetActorIdentitiesAsync(processInstance, r.Actor, token).ConfigureAwait(false)).ToList();
                    restricted = restricted == null ? allowed : restricted.Intersect(allowed).ToList();
                }

                // A null restricted value means there were no Restrict restrictions, so the
                // allowed result is returned untouched.
                if (restricted != null) result.RemoveAll(p => restricted.Contains(p));
            }

            return result;
        }
    }
}
