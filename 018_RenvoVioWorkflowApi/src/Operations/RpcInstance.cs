using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Subprocess;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ProcessStatus = RenvoVio.Workflow.Api.Models.ProcessStatus;
using ProcessInstance = RenvoVio.Workflow.Api.Models.ProcessInstance;
using ProcessInstancesTree = RenvoVio.Workflow.Api.Models.ProcessInstancesTree;
using ProcessHistoryItem = RenvoVio.Workflow.Api.Models.ProcessHistoryItem;
using Paging = RenvoVio.Workflow.Api.Models.Paging;
using ParameterPurpose = RenvoVio.Workflow.Core.Model.ParameterPurpose;
using Microsoft.AspNetCore.Http;

namespace RenvoVio.Workflow.Api.Operations
{
    /// <summary>
    /// Process instance operation group
    /// </summary>
    internal class RpcInstance : IOperationGroup
    {
        /// <summary>
        /// The empty response records carry no data, so one shared instance per type is reused
        /// across requests.
        /// </summary>
        private static CreateInstanceResponse CreateInstanceResponseInstance { get; } =  new ();
        
        private static DeleteInstanceResponse DeleteInstanceResponseInstance { get; } = new ();
        
        private static SetProcessNewStatusResponse SetProcessNewStatusResponseInstance { get; } = new ();
        
        private static SetProcessParameterResponse SetProcessParameterResponseInstance { get; } = new ();
        
        private readonly IServiceProvider _services;

        /// <inheritdoc />
        public RpcInstance(IServiceProvider services)
        {
            _services = services;
        }
        
        /// <summary>
        /// The runtime is resolved from the current HTTP context on each access, not captured in
        /// the constructor, so every call uses the runtime bound to the current request.
        /// </summary>
        private WorkflowRuntime Runtime => _services.GetHttpContextWorkflowRuntime();

        /// <summary>
        /// Create instance of the process.
        /// </summary>
        [Operation("workflow-api.rpc.create-instance")]
        [PostEndpoint("rpc/create-instance")]
        [EndpointSummary("Create instance of the process.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<CreateInstanceResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> CreateInstance(CreateInstanceRequest request)
        {
            // The tenant id is normalized once and used for both the scheme lookup and the new
            // instance, so both see the same tenant.
            var tenantId = Models.Converter.NormalizeTenantId(_services.GetHttpContextWorkflowTenantId());
            // Values are normalized against the scheme only when parameters are supplied. This
            // skips loading the designer scheme for requests with a null or empty list.
            if (request.InitialProcessParameters is { Count: > 0 })
            {
                var definition = await Runtime.Builder.GetProcessSchemeForDesignerAsync(request.SchemeCode, tenantId).ConfigureAwait(false);
                // NormalizeValue changes each request parameter in place, so the dictionary and
                // Persist list built below read the normalized values.
                request.InitialProcessParameters.ForEach(parameter => parameter.NormalizeValue(definition));
            }

            var parameters = new CreateInstanceParams(request.SchemeCode, request.ProcessId)
            {
                IdentityId = request.IdentityId,
                ImpersonatedIdentityId = request.ImpersonatedIdentityId,
                CalendarName = request.CalendarName,
                InitialProcessParameters = request.InitialProcessParameters?.ToDictionary(p => p.Name, p => p.Value),
                Persist = request.InitialProcessParameters?.Where(p => p.Purpose == ParameterPurposeWithoutSystem.Persistence).Select(p => p.Name).ToList(),
                TenantId = tenantId,
            };
            
            await Runtime.CreateInstanceAsync(parameters).ConfigureAwait(false);
            return TypedResults.Ok(CreateInstanceResponseInstance);
        }
        
        /// <summary>
        /// Create instance of the process.
        /// </summary>
        public record CreateInstanceRequest(
            string SchemeCode,
            Guid ProcessId,
            string? IdentityId = null,
            string? ImpersonatedIdentityId = null,
            string? CalendarName = null,
            List<ProcessParameter>? InitialProcessParameters = null);
        /// <summary>
        /// Create instance of the process.
        /// </summary>
        public record CreateInstanceResponse;

        /// <summary>
        /// Delete process instance and all child subprocesses.
        /// </summary>
        [Operation("workflow-api.rpc.delete-instance")]
        [PostEndpoint("rpc/delete-instance")]
        [EndpointSummary("Delete process instance and all child subprocesses.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<DeleteInstanceResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> DeleteInstance(DeleteInstanceRequest request)
        {
            await Runtime.DeleteInstanceAsync(request.ProcessId).ConfigureAwait(false);
            return TypedResults.Ok(DeleteInstanceResponseInstance);
        }
        
        /// <summary>
        /// Delete process instance and all child subprocesses.
        /// </summary>
        public record DeleteInstanceRequest(Guid ProcessId);
        /// <summary>
        /// Delete process instance and all child subprocesses.
        /// </summary>
        public record DeleteInstanceResponse;

        /// <summary>
        /// Check existence of the process instance.
        /// </summary>
        [Operation("workflow-api.rpc.is-process-exists")]
        [PostEndpoint("rpc/is-process-exists")]
        [EndpointSummary("Check existence of the process instance.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<IsProcessExistsResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> IsProcessExists(IsProcessExistsRequest request)
        {
            var result = await Runtime.IsProcessExistsAsync(request.ProcessId).ConfigureAwait(false);
            return TypedResults.Ok(new IsProcessExistsResponse(result));
        }
        
        /// <summary>
        /// Check existence of the process instance.
        /// </summary>
        public record IsProcessExistsRequest(Guid ProcessId);
        /// <summary>
        /// Check existence of the process instance.
        /// </summary>
        /// <param name="IsExists">Value indicating whether the process instance exists or not</param>
        public record IsProcessExistsResponse(bool IsExists);

        /// <summary>
        /// Get the root process instance and all subprocesses as a tree.
        /// </summary>
        [Operation("workflow-api.rpc.get-process-instance-tree")]
        [PostEndpoint("rpc/get-process-instance-tree")]
        [EndpointSummary("Get the root process instance and all subprocesses as a tree.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<GetProcessInstancesTreeResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> GetProcessInstancesTree(GetProcessInstancesTreeRequest request)
        {
            var processInstance = await Runtime.GetProcessInstanceAndFillProcessParametersAsync(request.ProcessId).ConfigureAwait(false);
            
            // The tree is built from the filled instance loaded first, so an unknown process id
            // fails at that load. Only the root node is mapped into the response.
            var result = await Runtime.GetProcessInstancesTreeAsync(processInstance).ConfigureAwait(false);
            return TypedResults.Ok(new GetProcessInstancesTreeResponse(ProcessInstancesTree.MapFromCoreModel(result.Root)));
        }
        
        /// <summary>
        /// Get the root process instance and all subprocesses as a tree.
        /// </summary>
        public record GetProcessInstancesTreeRequest(Guid ProcessId);
        /// <summary>
        /// Get the root process instance and all subprocesses as a tree.
        /// </summary>
        /// <param name="ProcessInstanceTree">Tree of process instances. Includes root instance and all child subprocesses.</param>
        public record GetProcessInstancesTreeResponse(ProcessInstancesTree ProcessInstanceTree);

        /// <summary>
        /// Get the process instance with all parameters.
        /// </summary>
        [Operation("workflow-api.rpc.get-process-instance")]
        [PostEndpoint("rpc/get-process-instance")]
        [EndpointSummary("Get the process instance with all parameters.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<GetProcessInstanceResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> GetProcessInstance(GetProcessInstanceRequest request)
        {
            var result = await Runtime.GetProcessInstanceAndFillProcessParametersAsync(request.ProcessId).ConfigureAwait(false);
            return TypedResults.Ok(new GetProcessInstanceResponse(new ProcessInstance(result)));
        }
        
        /// <summary>
        /// Get the process instance with all parameters.
        /// </summary>
        public record GetProcessInstanceRequest(Guid ProcessId);
        /// <summary>
        /// Get the process instance with all parameters.
        /// </summary>
        /// <param name="ProcessInstance">Process instance.</param>
        public record GetProcessInstanceResponse(ProcessInstance ProcessInstance);

        /// <summary>
        /// Get the history records for the process instance.
        /// </summary>
        [Operation("workflow-api.rpc.get-process-history")]
        [PostEndpoint("rpc/get-process-history")]
        [EndpointSummary("Get the history records for the process instance.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<GetProcessHistoryResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> GetProcessHistory(GetProcessHistoryRequest request)
        {
            // Paging is optional. Without it, null is passed and the runtime decides how many
            // history records to return.
            var pagingParameters = request.Paging != null ? new RenvoVio.Workflow.Core.Persistence.Paging(request.Paging.PageIndex, request.Paging.PageSize) : null;
            var result = await Runtime.GetProcessHistoryAsync(request.ProcessId, pagingParameters).ConfigureAwait(false);
            // Each core history item is mapped to the API model, and the result is made into an
            // array for the response contract.
            return TypedResults.Ok(new GetProcessHistoryResponse(result.Select(item => new ProcessHistoryItem(item)).ToArray()));
        }
        
        /// <summary>
        /// Get the history records for the process instance.
        /// </summary>
        public record GetProcessHistoryRequest(Guid ProcessId, Paging? Paging = null);
        /// <summary>
        /// Get the history records for the process instance.
        /// </summary>
        public record GetProcessHistoryResponse(ProcessHistoryItem[] History);

        /// <summary>
        /// Get the count of history records for the process instance.
        /// </summary>
        [Operation("workflow-api.rpc.get-process-history-count")]
        [PostEndpoint("rpc/get-process-history-count")]
        [EndpointSummary("Get the count of history records for the process instance.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<GetProcessHistoryCountResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> GetProcessHistoryCount(GetProcessHistoryCountRequest request)
        {
            var result = await Runtime.GetProcessHistoryCountAsync(request.ProcessId).ConfigureAwait(false);
            return TypedResults.Ok(new GetProcessHistoryCountResponse(result));
        }
        
        /// <summary>
        /// Get the count of history records for the process instance.
        /// </summary>
        public record GetProcessHistoryCountRequest(Guid ProcessId);
        /// <summary>
        /// Get the count of history records for the process instance.
        /// </summary>
        public record GetProcessHistoryCountResponse(int ProcessHistoryCount);
        
        /// <summary>
        /// Set a new status for the process instance.
        /// </summary>
        [Operation("workflow-api.rpc.set-process-new-status")]
        [PostEndpoint("rpc/set-process-new-status")]
        [EndpointSummary("Set a new status for the process instance.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<SetProcessNewStatusResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> SetProcessNewStatus(SetProcessNewStatusRequest request)
        {
            // The instance is loaded before the status is validated, so an unknown process id
            // fails here even when the status value is also invalid.
            var processInstance = await Runtime.GetProcessInstanceAndFillProcessParametersAsync(request.ProcessId).ConfigureAwait(false);

            var requestProcessStatus = request.ProcessStatus;
            // The request enum is matched to a core status by name, so each
            // ProcessStatusAvailableToSet member must keep the exact spelling of a core status
            // name. A renamed member stops matching and the call returns 400 instead of changing
            // the status.
            var processStatus = RenvoVio.Workflow.Core.Persistence.ProcessStatus.All.ToList().FirstOrDefault(x => x.Name == requestProcessStatus.ToString());
            // This is reached only when the enum value has no core status of the same name. The
            // instance has already been loaded above, but nothing is changed.
            if (processStatus == null)
            {
                return TypedResults.BadRequest(Error.BadRequest($"Process status '{requestProcessStatus}' not found."));
            }
            
            await Runtime.SetProcessNewStatusAsync(processInstance, processStatus, request.SuppressEvent).ConfigureAwait(false);
            return TypedResults.Ok(SetProcessNewStatusResponseInstance);
        }

        /// <summary>
        /// Set a new status for the process instance.
        /// </summary>
        public record SetProcessNewStatusRequest
        {
            public SetProcessNewStatusRequest(Guid processId, ProcessStatusAvailableToSet processStatus, bool suppressEvent)
            {
                ProcessId = processId;
                ProcessStatus = processStatus;
                SuppressEvent = suppressEvent;
            }

            public Guid ProcessId { get; init; }

            /// <summary>
            /// Both Newtonsoft and System.Text.Json converters are set so the status is read and
            /// written as its name under either serializer. Without them, clients sending names
            /// would fail binding.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
            public ProcessStatusAvailableToSet ProcessStatus { get; init; }

            public bool SuppressEvent { get; init; }
        }
        /// <summary>
        /// Set a new status for the process instance.
        /// </summary>
        public record SetProcessNewStatusResponse;

        /// <summary>
        /// Get the status of the process instance.
        /// </summary>
        [Operation("workflow-api.rpc.get-process-status")]
        [PostEndpoint("rpc/get-process-status")]
        [EndpointSummary("Get the status of the process instance.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<GetProcessStatusStringResponse>, Microsoft.AspNetCore.Http.HttpResults.Ok<GetProcessStatusResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> GetProcessStatus(GetProcessStatusRequest request)
        {
            var processStatus = await Runtime.GetProcessStatusAsync(request.ProcessId).ConfigureAwait(false);
            // Unknown status names, such as custom statuses stored by the runtime, don't parse
            // into the API enum. They fall through to the string-shaped response, so callers must
            // handle both response shapes from this one endpoint.
            if (Enum.TryParse<ProcessStatus>(processStatus.Name, out var result))
            {
                return TypedResults.Ok(new GetProcessStatusResponse(result));
            }

            // A status with a null name is reported by its Id as text, so the response always
            // carries a non-null string.
            return TypedResults.Ok(new GetProcessStatusStringResponse(processStatus.Name ?? processStatus.Id.ToString()));
        }
        
        /// <summary>
        /// Get the status of the process instance.
        /// </summary>
        public record GetProcessStatusRequest(Guid ProcessId);
        /// <summary>
        /// Get the status of the process instance.
        /// </summary>
        public record GetProcessStatusResponse
        {
            public GetProcessStatusResponse(ProcessStatus processStatus)
            {
                ProcessStatus = processStatus;
            }

            /// <summary>
            /// The status is written as its enum name under both serializers, to match the string
            /// form of GetProcessStatusStringResponse.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
            public ProcessStatus ProcessStatus { get; init; }
        }

        /// <summary>
        /// Get the status of the process instance.
        /// </summary>
        public record GetProcessStatusStringResponse
        {
            public GetProcessStatusStringResponse(string processStatus)
            {
                ProcessStatus = processStatus;
            }

            public string ProcessStatus { get; init; }
        }

        /// <summary>
        /// Delete all subprocesses of the process instance.
        /// </summary>
        [Operation("workflow-api.rpc.delete-all-subprocesses")]
        [PostEndpoint("rpc/delete-all-subprocesses")]
        [EndpointSummary("Delete all subprocesses of the process instance.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<DeleteAllSubprocessesResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> DeleteAllSubprocesses(DeleteAllSubprocessesRequest request)
        {
            var processInstance = await Runtime.GetProcessInstanceAndFillProcessParametersAsync(request.ProcessId).ConfigureAwait(false);
            // The count of deleted subprocesses comes straight from the runtime and is returned as
            // is.
            var result = await Runtime.DeleteAllSubprocessesAsync(processInstance).ConfigureAwait(false);
            return TypedResults.Ok(new DeleteAllSubprocessesResponse(result));
        }
        
        /// <summary>
        /// Delete all subprocesses of the process instance.
        /// </summary>
        public record DeleteAllSubprocessesRequest(Guid ProcessId);
        /// <summary>
        /// Delete all subprocesses of the process instance.
        /// </summary>
        public record DeleteAllSubprocessesResponse(int DeletedSubprocessesCount);
        
        /// <summary>
        /// Check if all subprocesses of the process instance are completed.
        /// </summary>
        [Operation("workflow-api.rpc.check-all-subprocesses-completed")]
        [PostEndpoint("rpc/check-all-subprocesses-completed")]
        [EndpointSummary("Check if all subprocesses of the process instance are completed.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<CheckAllSubprocessesCompletedResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> CheckAllSubprocessesCompleted(CheckAllSubprocessesCompletedRequest request)
        {
            var processInstance = await Runtime.GetProcessInstanceAndFillProcessParametersAsync(request.ProcessId).ConfigureAwait(false);
            var result = await Runtime.CheckAllSubprocessesCompletedAsync(processInstance).ConfigureAwait(false);
            return TypedResults.Ok(new CheckAllSubprocessesCompletedResponse(result));
        }
        
        /// <summary>
        /// Check if all subprocesses of the process instance are completed.
        /// </summary>
        public record CheckAllSubprocessesCompletedRequest(Guid ProcessId);
        /// <summary>
        /// Check if all subprocesses of the process instance are completed.
        /// </summary>
        public record CheckAllSubprocessesCompletedResponse(bool IsAllSubprocessesCompleted);

        /// <summary>
        /// Set the value of a process parameter with persistence purpose.
        /// </summary>
        [Operation("workflow-api.rpc.set-process-parameter")]
        [PostEndpoint("rpc/set-process-parameter")]
        [EndpointSummary("Set the value of a process parameter with persistence purpose.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<SetProcessParameterResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>>> SetProcessParameter(SetProcessParameterRequest request)
        {
            // The builder loads the instance without the parameter fill the other endpoints use.
            // Only the scheme is needed to normalize the value before the single persistent
            // parameter is written.
            var processInstance = await Runtime.Builder.GetProcessInstanceAsync(request.ProcessId).ConfigureAwait(false);
            var parameterDefinition = processInstance.ProcessScheme.FindParameterDefinition(request.Name);
            // The raw JSON value is converted against the scheme's definition of the parameter, so
            // it is stored in the declared type and not as a JSON token.
            var normalizedValue = Converter.NormalizeProcessParameterValue(parameterDefinition, request.Value);
            await Runtime.SetSinglePersistentProcessParameterAsync(processInstance, request.Name, normalizedValue).ConfigureAwait(false);
            return TypedResults.Ok(SetProcessParameterResponseInstance);
        }
        
        /// <summary>
        /// Set the value of a process parameter with persistence purpose.
        /// </summary>
        public record SetProcessParameterRequest(Guid ProcessId, string Name, object? Value);
        /// <summary>
        /// Set the value of a process parameter with persistence purpose.
        /// </summary>
        public record SetProcessParameterResponse;

        /// <summary>
        /// Get the value of a process parameter.
        /// </summary>
        [Operation("workflow-api.rpc.get-process-parameter")]
        [PostEndpoint("rpc/get-process-parameter")]
        [EndpointSummary("Get the value of a process parameter.")]
        public async Task<Results<Microsoft.AspNetCore.Http.HttpResults.Ok<GetProcessParameterResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<Error>, NotFound<Error>>> GetProcessParameter(GetProcessParameterRequest request)
        {
            var processInstance = await Runtime.Builder.GetProcessInstanceAsync(request.ProcessId).ConfigureAwait(false);
            var parameterDefinition = processInstance.ProcessScheme.Parameters.FirstOrDefault(x => x.Name == request.Name);
            // System parameters and persisted parameters are filled by different persistence
            // calls. A name missing from the scheme has a null definition and takes the persisted
            // path.
            if (parameterDefinition?.Purpose == ParameterPurpose.System)
            {
                await Runtime.PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
            }
            else
            {
                await Runtime.PersistenceProvider.FillPersistedProcessParameterAsync(processInstance, request.Name).ConfigureAwait(false);
            }

            // The parameter is read only after the fill above. Without the fill, the freshly built
            // instance would not hold the stored value.
            var processParameter = await processInstance.ProcessParameters.GetParameterAsync(request.Name).ConfigureAwait(false);
            // A missing parameter and a null value give the same response: 200 with the requested
            // name and a null value. NotFound is declared in the signature but never returned
            // here.
            if (processParameter?.Value == null)
            {
                return TypedResults.Ok(new GetProcessParameterResponse(request.Name, null));
            }

            // Implicit parameters are returned as their string form converted to a
            // System.Text.Json object, instead of the raw runtime value.
            if (processParameter.IsImplicit)
            {
                var value = processParameter.Value.ToString().ToSystemTextJsonObject();
                return TypedResults.Ok(new GetProcessParameterResponse(processParameter.Name, value));
            }
            return TypedResults.Ok(new GetProcessParameterResponse(processParameter.Name, processParameter.Value));
        }

        /// <summary>
        /// Get the value of a process parameter.
        /// </summary>
        public record GetProcessParameterRequest(Guid ProcessId, string Name);
        /// <summary>
        /// Get the value of a process parameter.
        /// </summary>
        public record GetProcessParameterResponse(string Name, object? Value);
    }
}
