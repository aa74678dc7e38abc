/*
 * A registry of named async functions that take a process instance. Functions are added in batches
 * through RegisterFunctions and are looked up by transition name when invoked. Each subclass
 * decides whether a missing name throws or yields the default of its return type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.CodeActions
{
    public abstract class FunctionInvoker<TReturn>
    {
        /// <summary>
        /// Uses the dictionary's default comparer, so lookups are ordinal and case-sensitive: "Go"
        /// and "go" are different keys.
        /// </summary>
        private readonly Dictionary<string, Func<ProcessInstance, Task<TReturn>>> _functions = new Dictionary<string, Func<ProcessInstance, Task<TReturn>>>();

        protected enum InvokerNotFoundReactionType
        {
            ThrowException,
            ReturnDefault
        }

        protected abstract InvokerNotFoundReactionType InvokerNotFoundReaction { get; }
        public abstract string FunctionName { get; }

        public FunctionInvoker()
        {

        }
        public void RegisterFunctions(IDictionary<string, Func<ProcessInstance, Task<TReturn>>> functions)
        {
            foreach (var fun in functions)
            {
                // Add throws when a key repeats, whether inside the batch or against an earlier
                // registration. Entries added before the failing one stay registered.
                _functions.Add(fun.Key, fun.Value);
            }
        }

        public async Task<TReturn> InvokeAsync(TransitionDefinition transitionDefinition, ProcessInstance processInstance)
        {
            // Looks up the function by the transition's Name.
            return await InvokeAsync(transitionDefinition.Name, processInstance).ConfigureAwait(false);
        }

        public async Task<TReturn> InvokeAsync(string transitionName, ProcessInstance processInstance)
        {
            if (_functions.TryGetValue(transitionName, out var func))
            {
                return await func(processInstance).ConfigureAwait(false);
            }

            // For a reference type such as string, default is null, which callers can use to
            // detect "not registered".
            if (InvokerNotFoundReaction == InvokerNotFoundReactionType.ReturnDefault)
            {
                return default;
            }

            // The message reads the scheme name from processInstance.ProcessScheme.
            throw new Exception(
                $"Compiled {FunctionName} for transition {transitionName} scheme {processInstance.ProcessScheme.Name} is not found");
        }
    }
}
