using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    /// <summary>
    /// A provider made of other providers, each registered under a member of TEnum. It lists the
    /// names of all of them and hands every call to the first provider, in registration order,
    /// that lists the name. A child can itself be a ProviderProviders.
    /// </summary>
    public class ProviderProviders<TEnum> : IWorkflowActionProvider, IDesignerParameterFormatProvider, IDisableProvider, ICustomActivityProvider
        where TEnum : struct
    {
        /// <summary>
        /// The child providers. A child that is also an IDesignerParameterFormatProvider supplies
        /// the formats of its names.
        /// </summary>
        protected Dictionary<TEnum, IWorkflowActionProvider> Providers { get; } = new Dictionary<TEnum, IWorkflowActionProvider>();

        /// <summary>
        /// A disabled container lists no names and no formats; its children keep their own
        /// Disabled flags.
        /// </summary>
        public virtual bool Disabled { get; set; }

        /// <summary>
        /// Names of all children's actions, each once, in registration order.
        /// </summary>
        public virtual List<string> GetActions(string schemeCode, NamesSearchType namesSearchType)
        {
            if (Disabled)
                return new List<string>();

            return Providers.Values.SelectMany(p => p.GetActions(schemeCode, namesSearchType)).Distinct().ToList();
        }

        /// <summary>
        /// Names of all children's conditions, each once, in registration order.
        /// </summary>
        public virtual List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType)
        {
            if (Disabled)
                return new List<string>();

            return Providers.Values.SelectMany(p => p.GetConditions(schemeCode, namesSearchType)).Distinct().ToList();
        }

        /// <summary>
        /// Activities of all children that offer them, nested ones included, in registration order.
        /// </summary>
        public virtual List<ActivityBase> GetCustomActivities()
        {
            if (Disabled)
                return new List<ActivityBase>();

            return Providers.Values.OfType<ICustomActivityProvider>().SelectMany(p => p.GetCustomActivities()).ToList();
        }

        public virtual void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            GetActionOwner(name, processInstance?.SchemeCode).ExecuteAction(name, processInstance, runtime, actionParameter);
        }

        public virtual async Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            await GetActionOwner(name, processInstance?.SchemeCode).ExecuteActionAsync(name, processInstance, runtime, actionParameter, token).ConfigureAwait(false);
        }

        public virtual bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            return GetConditionOwner(name, processInstance?.SchemeCode).ExecuteCondition(name, processInstance, runtime, actionParameter);
        }

        public virtual async Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            return await GetConditionOwner(name, processInstance?.SchemeCode).ExecuteConditionAsync(name, processInstance, runtime, actionParameter, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Answered by the child that owns the action; throws for a name no child lists.
        /// </summary>
        public virtual bool IsActionAsync(string name, string schemeCode = null)
        {
            return GetActionOwner(name, schemeCode).IsActionAsync(name, schemeCode);
        }

        /// <summary>
        /// Answered by the child that owns the condition; throws for a name no child lists.
        /// </summary>
        public virtual bool IsConditionAsync(string name, string schemeCode = null)
        {
            return GetConditionOwner(name, schemeCode).IsConditionAsync(name, schemeCode);
        }

        /// <summary>
        /// The format from the child that owns the action or condition; an empty list for rules,
        /// unknown names and while disabled.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> GetFormat(CodeActionType type, string name, string schemeCode = null)
        {
            IWorkflowActionProvider owner = null;

            if (!Disabled)
            {
                if (type == CodeActionType.Action)
                    owner = FindOwner(p => p.GetActions(schemeCode, NamesSearchType.All), name);
                else if (type == CodeActionType.Condition)
                    owner = FindOwner(p => p.GetConditions(schemeCode, NamesSearchType.All), name);
            }

            return (owner as IDesignerParameterFormatProvider)?.GetFormat(type, name, schemeCode) ?? new List<CodeActionParameterDefinition>();
        }

        private IWorkflowActionProvider GetActionOwner(string name, string schemeCode)
        {
            return FindOwner(p => p.GetActions(schemeCode, NamesSearchType.All), name)
                   ?? throw new NotImplementedException($"Action with name {name} isn't implemented");
        }

        private IWorkflowActionProvider GetConditionOwner(string name, string schemeCode)
        {
            return FindOwner(p => p.GetConditions(schemeCode, NamesSearchType.All), name)
                   ?? throw new NotImplementedException($"Condition with name {name} isn't implemented");
        }

        private IWorkflowActionProvider FindOwner(Func<IWorkflowActionProvider, List<string>> getNames, string name)
        {
            return Providers.Values.FirstOrDefault(p => getNames(p).Contains(name));
        }
    }
}
