/*
 * Converts process log events into ProcessLog records, sends them to the server runtime's callback
 * provider without awaiting, and returns the database save task. Each event must carry the
 * CreatedOn, ProcessId, Properties, SchemeCode and TenantId properties.
 */
using Newtonsoft.Json;
using RenvoVio.Logging.Database;
using RenvoVio.Workflow.Core.Runtime;
using Serilog.Events;

namespace RenvoVio.WorkflowServer.Logging;

public class ProcessLogPersistenceProvider : ILogPersistenceProvider
{
    private WorkflowServerRuntime _wsRuntime;

    private WorkflowRuntime Runtime { get; }

    public ProcessLogPersistenceProvider(WorkflowRuntime runtime)
    {
        // Throws when WorkflowServerRuntime.Instance is null, so the server runtime must be
        // created before this provider.
        _wsRuntime = WorkflowServerRuntime.Instance ?? throw new ArgumentNullException(nameof(_wsRuntime));
        Runtime = runtime;
    }

    public Task SaveMessagesAsync(IEnumerable<LogEvent> messages)
    {
        // ToArray builds the entries once, so the callback and the database save get the same
        // records.
        var logEntries = messages.Select(GetEntry).ToArray();

        _wsRuntime
            .CallbackProvider
            .SendProcessLogAsync(logEntries)
            .FireAndForget(null, exception => _wsRuntime.LogException(exception));

        // A failed callback is only logged through LogException and does not affect the returned
        // database task.
        return DatabaseOperations.SaveProcessLogMessagesAsync(Runtime, logEntries);
    }

    private static ProcessLog GetEntry(LogEvent logEvent)
    {
        var logEntry = new ProcessLog
        {
            Exception = logEvent.Exception != null ? JsonConvert.SerializeObject(logEvent.Exception, Formatting.Indented) : "",
            Timestamp = logEvent.Timestamp.DateTime,
            Message = logEvent.MessageTemplate.Text
        };

        // A missing property throws KeyNotFoundException, and CreatedOn must hold a DateTime
        // scalar or the cast fails.
        var createdOn = (ScalarValue)logEvent.Properties["CreatedOn"];
        logEntry.CreatedOn = (DateTime)createdOn.Value!;

        logEntry.ProcessId = new Guid(logEvent.Properties["ProcessId"].ToString());

        var properties = (ScalarValue)logEvent.Properties["Properties"];
        logEntry.Properties = properties.Value as string;

        var schemeCode = (ScalarValue)logEvent.Properties["SchemeCode"];
        logEntry.SchemeCode = schemeCode.Value as string;

        var tenantId = (ScalarValue)logEvent.Properties["TenantId"];
        logEntry.TenantId = tenantId.Value as string;

        return logEntry;
    }
}
