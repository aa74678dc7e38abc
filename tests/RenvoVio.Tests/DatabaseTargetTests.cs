/*
 * Checks that an error logged with an exception reaches the database target as a single event
 * carrying its exception details. The LoggerFactory reads its settings through the Postgres
 * fixture's provider, and StoredEvents keeps every batch in memory instead of a table.
 */
using RenvoVio.Logging;
using RenvoVio.Logging.Database;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Serilog.Events;
using Xunit;

namespace RenvoVio.Tests;

public class DatabaseTargetTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public DatabaseTargetTests(PostgresFixture fixture)
    {
        _fixture = fixture;
    }

    // Receives the batches the database sink hands to the server's log persistence.
    private class StoredEvents : ILogPersistenceProvider
    {
        public List<LogEvent> Events { get; } = new();

        public Task SaveMessagesAsync(IEnumerable<LogEvent> messages)
        {
            Events.AddRange(messages);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public void ExceptionLogReachesTheDatabaseTargetWithItsExceptionInfo()
    {
        var stored = new StoredEvents();
        // Only the Error level is enabled for the database target, so the one Error call below is
        // the single event expected.
        var factory = new LoggerFactory(_fixture.Provider, new DefaultLoggerConfig { DatabaseTarget = new[] { LogEventLevel.Error } });

        // Disposing flushes the batch.
        using (var logger = factory.Create(_fixture.Runtime, stored))
        {
            logger.Error(new InvalidOperationException("Scheme not found"), "Command {Command} failed", "Approve");
        }

        var logEvent = Assert.Single(stored.Events);
        Assert.Equal("Command \"Approve\" failed", logEvent.RenderMessage());
        // The exception arrives as an ExceptionInfo structure property, and its Message entry
        // holds the exception's text.
        var exceptionInfo = Assert.IsType<StructureValue>(logEvent.Properties["ExceptionInfo"]);
        Assert.Equal("Scheme not found", ((ScalarValue)exceptionInfo.Properties.Single(p => p.Name == "Message").Value).Value);
    }
}
