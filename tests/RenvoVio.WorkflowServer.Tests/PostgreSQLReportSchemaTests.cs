using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.PostgreSQL.Tests;
using WorkflowServer.Migrator.PostgreSQL.Migrations;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The admin panel's reports (`report`, `dashboardreports`) on a PostgreSQL schema other than
/// public, where 013's script creates the report functions; the connection's search path is the
/// default one.
/// </summary>
public class PostgreSQLReportSchemaTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public PostgreSQLReportSchemaTests(PostgresFixture fixture)
    {
        _fixture = fixture;
        _fixture.Runtime.RunCustomMigration(typeof(Migration2000010WorkflowServer).Assembly);
    }

    [Fact]
    public async Task ReportsAreReadFromTheFunctionsOfTheProvidersSchema()
    {
        await _fixture.Provider.SaveSchemeAsync("Report", false, null, "<Process Name=\"Report\" />", null, null);

        var schemes = await DatabaseOperations.WorkflowReportBySchemesAsync(_fixture.Runtime);
        var transitions = await DatabaseOperations.WorkflowReportByTransitionsAsync(_fixture.Runtime, DateTime.Now.AddDays(-3), DateTime.Now, 2);
        var stats = await DatabaseOperations.WorkflowReportByStatsAsync(_fixture.Runtime, DateTime.Now.AddDays(-3), DateTime.Now, 2);

        var scheme = Assert.Single(schemes);
        Assert.Equal(("Report", 0L), (scheme.Code, scheme.ProcessCount));
        Assert.Empty(transitions);
        Assert.Empty(stats);
    }
}
