/*
 * Bundles a process instance with an immutable list of execution parameter sets, built by static
 * factories whose object initializers fix every property at creation because the setters are
 * private. The four factories differ in whether they accept one parameter set or a sequence, and
 * in which flag they raise. The plain overloads leave both flags false.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Execution
{
    internal sealed class ExecutionRequest
    {
        /// <summary>
        /// Raised only by CreatePreExecutionRequest, which is also the only factory that sets it.
        /// </summary>
        public bool IsPreExecution { get; private set; }
        /// <summary>
        /// Raised only by CreateFirstExecutionRequest, so a first-execution request always carries
        /// exactly one parameter set.
        /// </summary>
        public bool IsFirstExecution { get; private set; }

        public ImmutableList<ExecutionRequestParameters> Parameters { get; private set; }

        public ProcessInstance ProcessInstance { get; private set; }

        /// <summary>
        /// ToImmutableList snapshots the sequence, so later changes to a mutable source collection
        /// do not reach Parameters.
        /// </summary>
        public static ExecutionRequest CreateExecutionRequest(ProcessInstance processInstance,
            IEnumerable<ExecutionRequestParameters> parameters)
        {
            return new ExecutionRequest
            {
                Parameters = parameters.ToImmutableList(),
                ProcessInstance = processInstance
            };
        }

        /// <summary>
        /// Wraps the single set in a one-element list, so callers iterate Parameters the same way
        /// as for the sequence overload.
        /// </summary>
        public static ExecutionRequest CreateExecutionRequest(ProcessInstance processInstance,
            ExecutionRequestParameters parameters)
        {
            return new ExecutionRequest
            {
                Parameters = new List<ExecutionRequestParameters> {parameters}.ToImmutableList(),
                ProcessInstance = processInstance
            };
        }

        public static ExecutionRequest CreateFirstExecutionRequest(ProcessInstance processInstance,
            ExecutionRequestParameters parameters)
        {
            return new ExecutionRequest
            {
                Parameters = new List<ExecutionRequestParameters> {parameters}.ToImmutableList(),
                ProcessInstance = processInstance,
                IsFirstExecution = true
            };
        }

        /// <summary>
        /// Takes a sequence like the plain overload but marks the whole request as pre-execution.
        /// </summary>
        public static ExecutionRequest CreatePreExecutionRequest(ProcessInstance processInstance,
            IEnumerable<ExecutionRequestParameters> parameters)
        {
            return new ExecutionRequest
            {
                Parameters = parameters.ToImmutableList(),
                IsPreExecution = true,
                ProcessInstance = processInstance
            };
        }
    }
}
