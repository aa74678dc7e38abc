/*
 * Checks two logging paths of the server. In the first, a process log entry goes through
 * ProcessLogger into a Serilog logger whose only sink collects events in memory, with no database.
 * In the second, a Serilog event is saved by LogPersistenceProvider on a server running over a
 * fresh PostgresFixture and read back through DatabaseOperations.GetMessagesAsync, filtered by its
 * text.
 */
using RenvoVio.Logging;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Logging;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The server's loggers: the process log's message as sinks render it, and the level a general log
/// event is stored with (server on PostgreSQL).
/// </summary>
public class ServerLoggingTests
{
    [Fact]
    public void ProcessLogMessageIsRenderedAsWritten()
    {
        var sink = new CollectingSink();
        using var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();

        // The test passes null as the first constructor argument; only the Serilog logger is set
        // up here.
        new ProcessLogger(null, logger).Write(new ProcessLogEntry { ProcessId = Guid.NewGuid(), Timestamp = DateTime.Now, Message = "Approved by bob", Properties = new JObject() });

        // Assert.Single also fails if the entry was emitted twice or not at all, and the rendered
        // text must equal the message exactly.
        Assert.Equal("Approved by bob", Assert.Single(sink.Events).RenderMessage());
    }

    [Fact]
    public async Task InformationEventIsStoredAtInfoLevel()
    {
        using var fixture = new PostgresFixture();
        await using var server = await ServerOnDatabase.StartAsync("Postgres", fixture.ConnectionString, fixture.SchemaName);
        var runtime = server.Server.WorkflowRuntime;
        // The event is built by hand from a parsed template with no properties, so its text is
        // exactly the string the message filter below looks for.
        var logEvent = new LogEvent(DateTimeOffset.Now, LogEventLevel.Information, null, new MessageTemplateParser().Parse("Nightly import done"), Array.Empty<LogEventProperty>());

        await new LogPersistenceProvider(runtime).SaveMessagesAsync(new[] { logEvent });

        var page = await DatabaseOperations.GetMessagesAsync(runtime, new TableRequest { Filter = new TableFilter { MessageText = "Nightly import done" } });
        // Serilog's Information level must come back as the server's LogLevels.Info.
        Assert.Equal(LogLevels.Info, Assert.Single(page.Entries).Level);
    }

    private sealed class CollectingSink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = new();

        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }
}
