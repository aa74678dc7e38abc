/*
 * Holds one tenant's health snapshot: database connection state and workflow runtime state, each
 * paired with exception detail, and a health flag computed from both states.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;

using Newtonsoft.Json;

namespace RenvoVio.Workflow.Api.Models;

internal record TenantStatus {
    public TenantStatus(string tenantId, DatabaseStatus databaseStatus, ExceptionModel? databaseException, RuntimeRunningStatus workflowRuntimeRunningStatus, ExceptionModel workflowRuntimeException) {
        TenantId = tenantId;
        DatabaseStatus = databaseStatus;
        DatabaseException = databaseException;
        WorkflowRuntimeRunningStatus = workflowRuntimeRunningStatus;
        WorkflowRuntimeException = workflowRuntimeException;
    }

    public string TenantId { get; init; }

    /// <summary>
    /// Computed on each read: true only when the database is Connected and the runtime status is
    /// anything but NotConfigured, so a non-null exception model alone does not make it false.
    /// </summary>
    public bool IsHealthy => DatabaseStatus == DatabaseStatus.Connected && WorkflowRuntimeRunningStatus != RuntimeRunningStatus.NotConfigured;

    /// <summary>
    /// With both attributes, the enum is written as its name rather than its number under either
    /// JSON library.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public DatabaseStatus DatabaseStatus { get; init; }

    public ExceptionModel? DatabaseException { get; init; }

    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public RuntimeRunningStatus WorkflowRuntimeRunningStatus { get; init; }

    public ExceptionModel WorkflowRuntimeException { get; init; }
}
