/*
 * Exposes the workflow runtime's lifecycle as four POST RPC endpoints: shut down, start, cold
 * start and status query. Each handler resolves the runtime through the injected service provider,
 * makes one runtime call and returns a typed Ok result. The three lifecycle handlers reply with
 * shared empty response instances. The status handler maps two runtime flags to a single enum
 * value.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Core.Runtime;
namespace RenvoVio.Workflow.Api.Operations;
internal class RpcRuntime : IOperationGroup
{
    private readonly IServiceProvider _services;
    /// <summary>
    /// Evaluated on every access rather than stored in a field, so RuntimeGetStatus resolves it
    /// from the service provider twice.
    /// </summary>
    private WorkflowRuntime Runtime => _services.GetHttpContextWorkflowRuntime();
    public RpcRuntime(IServiceProvider services)
    {
        _services = services;
    }
    [Operation("workflow-api.rpc.runtime-shut-down")]
    [PostEndpoint("rpc/runtime-shut-down")]
    [EndpointSummary("Shuts down the workflow runtime.")]
    public async Task<Results<Ok<RuntimeShutDownResponse>, BadRequest<Models.Error>>> RuntimeShutDown(RuntimeShutDownRequest request)
    {
        // Timeout is handed to ShutdownAsync unchanged; a request body that omits it sends the
        // record's default of -1.
        await Runtime.ShutdownAsync(request.Timeout).ConfigureAwait(false);

        return TypedResults.Ok(RuntimeShutDownResponseInstance);
    }

    [Operation("workflow-api.rpc.runtime-start")]
    [PostEndpoint("rpc/runtime-start")]
    [EndpointSummary("Starts the workflow runtime.")]
    public async Task<Results<Ok<RuntimeStartResponse>, BadRequest<Models.Error>>> RuntimeStart(RuntimeStartRequest request)
    {
        await Runtime.StartAsync().ConfigureAwait(false);

        return TypedResults.Ok(RuntimeStartResponseInstance);
    }

    [Operation("workflow-api.rpc.runtime-cold-start")]
    [PostEndpoint("rpc/runtime-cold-start")]
    [EndpointSummary("Starts the workflow runtime in cold start mode.")]
    public async Task<Results<Ok<RuntimeColdStartResponse>, BadRequest<Models.Error>>> RuntimeColdStart(RuntimeColdStartRequest request)
    {
        await Runtime.ColdStartAsync().ConfigureAwait(false);

        return TypedResults.Ok(RuntimeColdStartResponseInstance);
    }

    [Operation("workflow-api.rpc.runtime-get-running-status")]
    [PostEndpoint("rpc/runtime-get-running-status")]
    [EndpointSummary("Gets the status of the workflow runtime.")]
    public Results<Ok<RuntimeGetStatusResponse>, BadRequest<Models.Error>> RuntimeGetStatus(RuntimeGetStatusRequest request)
    {
        // Cold is reported only while running. For example, IsRunning true with IsCold true gives
        // Cold, while IsRunning false gives ShutDown whatever IsCold says.
        var status = Runtime.IsRunning ? Runtime.IsCold ? RuntimeRunningStatus.Cold : RuntimeRunningStatus.Running : RuntimeRunningStatus.ShutDown;

        return TypedResults.Ok(new RuntimeGetStatusResponse(status));
    }

    public record RuntimeShutDownRequest(int Timeout = -1);
    public record RuntimeShutDownResponse;
    /// <summary>
    /// The response records carry no data, so one static instance per type is reused for every call
    /// instead of allocating a new one.
    /// </summary>
    private static RuntimeShutDownResponse RuntimeShutDownResponseInstance { get; } = new();

    public record RuntimeStartRequest;
    public record RuntimeStartResponse;
    private static RuntimeStartResponse RuntimeStartResponseInstance { get; } = new();

    public record RuntimeColdStartRequest;
    public record RuntimeColdStartResponse;
    private static RuntimeColdStartResponse RuntimeColdStartResponseInstance { get; } = new();

    public record RuntimeGetStatusRequest;
    public record RuntimeGetStatusResponse
    {
        public RuntimeGetStatusResponse(RuntimeRunningStatus RunningStatus)
        {
            this.RunningStatus = RunningStatus;
        }

        /// <summary>
        /// Both attributes serialize RunningStatus as the enum member name rather than its number,
        /// whether Newtonsoft.Json or System.Text.Json writes the response.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public RuntimeRunningStatus RunningStatus { get; init; }
    }
}
