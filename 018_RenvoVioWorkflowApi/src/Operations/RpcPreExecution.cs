/*
 * Exposes three POST RPC endpoints that ask the workflow runtime to pre-execute a process
 * instance, starting from its initial activity, its current activity or a named activity. Each
 * handler follows the same path: it reads the request record, awaits the matching runtime call and
 * wraps each returned activity in a PreExecutionActivity. It then returns the results in a
 * response record with status 200. The only shared state is the injected service provider, which
 * supplies the runtime.
 */
#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Model.ApprovalMap;

namespace RenvoVio.Workflow.Api.Operations
{
    /// <summary>
    /// Pre-execution of activities.
    /// </summary>
    internal class RpcPreExecution : IOperationGroup
    {
        /// <summary>
        /// Kept for the object's lifetime so that the runtime can be looked up at call time rather
        /// than when the object is constructed.
        /// </summary>
        private readonly IServiceProvider _services;
        public RpcPreExecution(IServiceProvider services)
        {
            _services = services;
        }

        /// <summary>
        /// Resolved again on every access instead of being cached in a field, so each handler gets
        /// whatever runtime the provider's HTTP-context lookup returns at that moment.
        /// </summary>
        private WorkflowRuntime Runtime => _services.GetHttpContextWorkflowRuntime();

        #region PreExecuteFromInitialActivity

        /// <summary>
        /// The request containing the process identifier for pre-execution from the initial activity.
        /// </summary>
        public record PreExecuteFromInitialActivityRequest(Guid ProcessId);

        public record PreExecuteFromInitialActivityResponse(List<PreExecutionActivity> ActivitiesSequence);

        [Operation("workflow-api.rpc.pre-execute-from-initial-activity")]
        [PostEndpoint("rpc/pre-execute-from-initial-activity")]
        [EndpointSummary("Pre-execute from the initial activity of the process instance.")]
        public async Task<Results<Ok<PreExecuteFromInitialActivityResponse>, BadRequest<Models.Error>>> PreExecuteFromInitialActivity(PreExecuteFromInitialActivityRequest request)
        {
            // ConfigureAwait(false) lets the continuation run on any thread, since the mapping
            // that follows needs no captured context; exceptions from the runtime propagate to the
            // caller unchanged.
            var activities = await Runtime.PreExecuteFromInitialActivityAsync(request.ProcessId)
                .ConfigureAwait(false);

            // Select keeps the runtime's order, so the list reflects the predicted execution
            // sequence; an empty result yields an empty list, still returned with status 200.
            var sequence = activities
                .Select(activity => new PreExecutionActivity(activity))
                .ToList();

            return TypedResults.Ok(new PreExecuteFromInitialActivityResponse(sequence));
        }

        #endregion
        #region PreExecuteFromCurrentActivity

        /// <summary>
        /// The request containing the process identifier for pre-execution from the current activity.
        /// </summary>
        public record PreExecuteFromCurrentActivityRequest(Guid ProcessId);

        public record PreExecuteFromCurrentActivityResponse(List<PreExecutionActivity> ActivitiesSequence);

        [Operation("workflow-api.rpc.pre-execute-from-current-activity")]
        [PostEndpoint("rpc/pre-execute-from-current-activity")]
        [EndpointSummary("Pre-execute from the current activity of the process instance.")]
        public async Task<Results<Ok<PreExecuteFromCurrentActivityResponse>, BadRequest<Models.Error>>> PreExecuteFromCurrentActivity(PreExecuteFromCurrentActivityRequest request)
        {
            // Same flow as the initial-activity handler, but the runtime starts from the
            // instance's current activity.
            var activities = await Runtime.PreExecuteFromCurrentActivityAsync(request.ProcessId)
                .ConfigureAwait(false);

            var sequence = activities
                .Select(activity => new PreExecutionActivity(activity))
                .ToList();

            return TypedResults.Ok(new PreExecuteFromCurrentActivityResponse(sequence));
        }

        #endregion
        #region PreExecute

        /// <summary>
        /// The request containing the process identifier and activity name to pre-execute from.
        /// </summary>
        public record PreExecuteRequest(Guid ProcessId, string FromActivityName);

        public record PreExecuteResponse(List<PreExecutionActivity> ActivitiesSequence);

        [Operation("workflow-api.rpc.pre-execute")]
        [PostEndpoint("rpc/pre-execute")]
        [EndpointSummary("Pre-execute from the specified activity of the process instance.")]
        public async Task<Results<Ok<PreExecuteResponse>, BadRequest<Models.Error>>> PreExecute(PreExecuteRequest request)
        {
            // The activity name is passed through as received, with no null or empty check in this
            // method.
            var activities = await Runtime.PreExecuteAsync(request.ProcessId, request.FromActivityName)
                .ConfigureAwait(false);

            var sequence = activities
                .Select(activity => new PreExecutionActivity(activity))
                .ToList();

            // Success is the only result this handler builds directly.
            return TypedResults.Ok(new PreExecuteResponse(sequence));
        }

        #endregion
    }
}
