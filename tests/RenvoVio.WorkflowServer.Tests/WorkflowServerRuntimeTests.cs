using System.IO;
using System.Text;
using Microsoft.AspNetCore.Http;
using RenvoVio.Workflow.PostgreSQL.Tests;
using WorkflowServer.Migrator.PostgreSQL.Migrations;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The server runtime over the engine and server schema on the local PostgreSQL, built as the
/// initializer builds it (migrations first, then the server runtime around the engine runtime).
/// </summary>
public class WorkflowServerRuntimeTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;
    private readonly WorkflowServerRuntime _server;

    public WorkflowServerRuntimeTests(PostgresFixture fixture)
    {
        _fixture = fixture;
        _fixture.Runtime.RunCustomMigration(typeof(Migration2000010WorkflowServer).Assembly);
        _server = new WorkflowServerRuntime(new ServerSettings { Url = "http://localhost:8077/" }, _fixture.Runtime);
    }

    [Fact]
    public async Task AdminRequestsPassUntilAuthenticationIsSwitchedOn()
    {
        Assert.False(await _server.GetAuthEnabledAsync());
        Assert.Null(await _server.CheckAuthorizationAsync(new DefaultHttpContext().Request, "AdminPalenAccessRequired"));

        await _fixture.Provider.SaveGlobalParameterAsync("Security", "AuthEnabled", true);
        _server.ResetSecuritySettings();

        var refused = await _server.CheckAuthorizationAsync(new DefaultHttpContext().Request, "AdminPalenAccessRequired");
        Assert.Equal(StatusCodes.Status401Unauthorized, refused.StatusCode);
        await _fixture.Provider.SaveGlobalParameterAsync("Security", "AuthEnabled", false);
    }

    [Fact]
    public async Task DesignerRequestGetsTheEngineAnswer()
    {
        var context = new DefaultHttpContext();
        context.Request.QueryString = new QueryString("?operation=exists&schemecode=NoSuchScheme");

        var response = await _server.DesignerApiProcessingAsync(context.Request);

        Assert.Equal(StatusCodes.Status200OK, response.StatusCode);
        Assert.Equal("false", await ReadBodyAsync(response));
    }

    [Fact]
    public void DeveloperModeSwitchRewritesConfigJson()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        File.WriteAllText(path, "{\n  \"Url\": \"http://localhost:8077/\",\n  \"DeveloperMode\": false\n}");
        WorkflowServerRuntime.ConfigFilePath = path;
        try
        {
            Assert.False(WorkflowServerRuntime.ChangeServerSetting("DeveloperMode", "true", "false"));
            Assert.True(WorkflowServerRuntime.ChangeServerSetting("DeveloperMode", "false", "true"));
            Assert.Contains("\"DeveloperMode\": true", File.ReadAllText(path));

            // A key the file leaves out is added.
            Assert.True(WorkflowServerRuntime.ChangeServerSetting("BlockMetadataChanges", "false", "true"));
            Assert.Contains("\"BlockMetadataChanges\": true", File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static async Task<string> ReadBodyAsync(ServerResponse response)
    {
        using var body = new MemoryStream();
        await response.WriteStream(body);
        return Encoding.UTF8.GetString(body.ToArray());
    }
}
