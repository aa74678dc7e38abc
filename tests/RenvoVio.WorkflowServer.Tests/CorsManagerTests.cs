/*
 * Checks that the server's CORS manager, backed by the fixture's PostgreSQL provider, goes back to
 * the default settings it was built with once Reset is called after the allowed origins were
 * changed.
 */
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Services.Cors;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The CORS settings kept by the server, stored on PostgreSQL.
/// </summary>
public class CorsManagerTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public CorsManagerTests(PostgresFixture fixture) => _fixture = fixture;

    [Fact]
    public void ResetAfterChangingOriginsGivesTheDefaultOriginsBack()
    {
        var defaults = new CorsSettings { AllowedOrigins = new List<string> { "http://localhost:8077" } };
        var manager = new CorsManager(_fixture.Provider, defaults);

        // The changed list replaces the defaults before Reset, so the assert can tell a reset from
        // a manager that never changed.
        manager.UpdateAllowedOrigins(new[] { "https://example.org" });
        manager.Reset();

        Assert.Equal(new[] { "http://localhost:8077" }, manager.Settings.AllowedOrigins);
    }
}
