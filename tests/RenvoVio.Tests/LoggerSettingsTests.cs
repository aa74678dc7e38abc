/*
 * Checks that target changes made through one LoggerFactory are stored through the fixture's
 * provider. A second factory built with the same defaults must then see them in its Config.
 */
using RenvoVio.Logging;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Serilog.Events;
using Xunit;

namespace RenvoVio.Tests;

public class LoggerSettingsTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public LoggerSettingsTests(PostgresFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public void ChangedTargetsAreStoredForTheNextFactory()
    {
        var defaults = new DefaultLoggerConfig
        {
            ConsoleTarget = new[] { LogEventLevel.Information },
            FileTarget = new[] { LogEventLevel.Error }
        };

        // The target names are written in different letter cases, and both changes still land on
        // FileTarget and ConsoleTarget.
        new LoggerFactory(_fixture.Provider, defaults)
            .SetTargetEnabled("fileTarget", false)
            .SetLogLevelEnabled("ConsoleTarget", LogEventLevel.Error, true);

        var config = new LoggerFactory(_fixture.Provider, defaults).Config;
        Assert.False(config.FileTarget.IsEnabled);
        Assert.True(config.ConsoleTarget.IsEnabled);
        Assert.True(config.ConsoleTarget.Events[LogEventLevel.Error]);
        // Turning FileTarget off leaves its Error level setting as it was.
        Assert.True(config.FileTarget.Events[LogEventLevel.Error]);
    }
}
