/*
 * Drives WorkflowServerRuntime directly, without HTTP hosting. Each test instance runs the server
 * migrations on the shared PostgresFixture, builds an engine runtime over a new provider with the
 * XML parser, and wraps it in a server runtime. The tests cover the authorization switch kept as a
 * global parameter, designer and Workflow API requests passed in as DefaultHttpContext requests,
 * the admin panel's scheme and user lists, rewriting of the config file through the static
 * ConfigFilePath, and password sign-in. Scheme codes and logins get a fresh GUID suffix because
 * all tests of the class share one database.
 */
using System.IO;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.OpenIddict;
using WorkflowServer.Migrator.PostgreSQL.Migrations;
using Xunit;

// The server tests share process-wide state (current folder, config file path, static settings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
        // Runs before each test, because xUnit makes a new class instance for every test.
        _fixture.Runtime.RunCustomMigration(typeof(Migration2000010WorkflowServer).Assembly);
        var provider = _fixture.CreateProvider();
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));
        // The URL is the only settings field set here, and the engine runtime is not started; only
        // the test that needs it starts it.
        _server = new WorkflowServerRuntime(new ServerSettings { Url = "http://localhost:8077/" }, runtime);
    }

    [Fact]
    public async Task AdminRequestsPassUntilAuthenticationIsSwitchedOn()
    {
        // With no stored AuthEnabled parameter, auth is off and CheckAuthorizationAsync returns
        // null, meaning the request passes.
        Assert.False(await _server.GetAuthEnabledAsync());
        Assert.Null(await _server.CheckAuthorizationAsync(new DefaultHttpContext().Request, "AdminPalenAccessRequired"));

        await _fixture.Provider.SaveGlobalParameterAsync("Security", "AuthEnabled", true);
        try
        {
            // Reset so that the next check reads the AuthEnabled value just stored.
            _server.ResetSecuritySettings();

            var refused = await _server.CheckAuthorizationAsync(new DefaultHttpContext().Request, "AdminPalenAccessRequired");
            Assert.Equal(StatusCodes.Status401Unauthorized, refused.StatusCode);
        }
        finally
        {
            // Restored in finally because the parameter lives in the shared database and would
            // otherwise leave auth on for the other tests.
            await _fixture.Provider.SaveGlobalParameterAsync("Security", "AuthEnabled", false);
        }
    }

    [Fact]
    public async Task DesignerRequestGetsTheEngineAnswer()
    {
        var code = await SaveSchemeAsync();
        var context = new DefaultHttpContext();
        // The designer API reads its operation and scheme code from the query string; for exists
        // it answers with the bare text true.
        context.Request.QueryString = new QueryString("?operation=exists&schemecode=" + code);

        var response = await _server.DesignerApiProcessingAsync(context.Request);

        Assert.Equal(StatusCodes.Status200OK, response.StatusCode);
        Assert.Equal("true", await ReadBodyAsync(response));
    }

    [Fact]
    public async Task SchemeListOfTheAdminPanelReadsTheStoredSchemes()
    {
        var code = await SaveSchemeAsync();

        var schemes = await DatabaseOperations.GetSchemesAsync(_server.WorkflowRuntime);

        Assert.Contains(schemes, s => s.Code == code);
    }

    [Fact]
    public async Task ClientApplicationCreatesAProcessThroughTheWorkflowApi()
    {
        var code = await SaveSchemeAsync();
        var processId = Guid.NewGuid();
        var context = new DefaultHttpContext();
        context.Request.QueryString = new QueryString("?scheme=" + code + "&identityid=user1");

        // The runtime is started only around the API calls and shut down in finally, so the other
        // tests keep an unstarted runtime.
        await _server.WorkflowRuntime.StartAsync();
        try
        {
            var response = await _server.WorkflowApiProcessingAsync(context.Request, "createinstance", processId.ToString());

            Assert.Contains("\"Success\":true", await ReadBodyAsync(response));
            Assert.True(await _server.WorkflowRuntime.IsProcessExistsAsync(processId));
            // An unknown operation still returns a response, carrying Success false in its JSON.
            var unknown = await _server.WorkflowApiProcessingAsync(context.Request, "nosuchoperation", null);
            Assert.Contains("\"Success\":false", await ReadBodyAsync(unknown));
        }
        finally
        {
            await _server.WorkflowRuntime.ShutdownAsync(-1);
        }
    }

    private async Task<string> SaveSchemeAsync()
    {
        // The N format gives 32 hex digits without dashes, so each call makes a code not yet in
        // the shared database.
        var code = "Doc" + Guid.NewGuid().ToString("N");
        // A one-activity scheme whose only activity is both initial and final, with no
        // transitions.
        await _fixture.Provider.SaveSchemeAsync(code, false, null,
            $"<Process Name=\"{code}\"><Activities><Activity Name=\"Start\" State=\"Start\" IsInitial=\"true\" IsFinal=\"true\" /></Activities><Transitions /></Process>", null, null);
        return code;
    }

    [Fact]
    public void DeveloperModeSwitchRewritesConfigJson()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        File.WriteAllText(path, "{\n  \"Url\": \"http://localhost:8077/\",\n  \"DeveloperMode\": false\n}");
        // ConfigFilePath is static and process-wide, so it is saved and restored here; this is
        // also why parallel test runs are switched off above.
        var configFilePath = WorkflowServerRuntime.ConfigFilePath;
        WorkflowServerRuntime.ConfigFilePath = path;
        try
        {
            // Changing from true fails while the file holds false; the second call matches the
            // current value, rewrites it and returns true.
            Assert.False(WorkflowServerRuntime.ChangeServerSetting("DeveloperMode", "true", "false"));
            Assert.True(WorkflowServerRuntime.ChangeServerSetting("DeveloperMode", "false", "true"));
            Assert.Contains("\"DeveloperMode\": true", File.ReadAllText(path));

            // A key the file leaves out is added.
            Assert.True(WorkflowServerRuntime.ChangeServerSetting("BlockMetadataChanges", "false", "true"));
            Assert.Contains("\"BlockMetadataChanges\": true", File.ReadAllText(path));
        }
        finally
        {
            WorkflowServerRuntime.ConfigFilePath = configFilePath;
            File.Delete(path);
        }
    }

    [Fact]
    public async Task UserSignsInWithThePasswordItWasCreatedWith()
    {
        var login = "user" + Guid.NewGuid().ToString("N");
        var user = await _server.WorkflowRuntime.CreateUserAsync(new UserEditModel { Login = login, Password = "secret", Name = "Ann" });

        // On success the response message carries the user's id as a string.
        var good = Assert.IsType<SuccessResponse>(await _server.AuthenticateAsync(null, login, "secret", null, false));
        Assert.Equal(user.Id.ToString(), good.Message);
        // A wrong password yields FailResponse rather than an exception.
        Assert.IsType<FailResponse>(await _server.AuthenticateAsync(null, login, "wrong", null, false));
    }

    [Fact]
    public async Task SavedUserListIsWrittenBackToTheDatabase()
    {
        var ann = await _server.WorkflowRuntime.CreateUserAsync(new UserEditModel { Login = "ann" + Guid.NewGuid().ToString("N"), Password = "secret", Name = "Ann" });
        var stored = (await DatabaseOperations.GetAllUsersAsync(_server.WorkflowRuntime)).Single(u => u.Id == ann.Id);
        stored.Name = "Anna";
        var login = "bob" + Guid.NewGuid().ToString("N");
        var salt = PasswordHelper.GenerateSalt();
        var bob = new User { Id = Guid.NewGuid(), Name = "Bob", Credentials = { new Credential { Id = Guid.NewGuid(), AuthType = AuthTypes.Password, Login = login, PasswordSalt = salt, PasswordHash = PasswordHelper.GeneratePasswordHash("pw", salt) } } };

        // Points MetadataFolder at a fresh temporary path, which is deleted afterwards if the
        // update created it.
        _server.ServerSettings.MetadataFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            // One list holds an existing user with a changed name and a new user with a hand-made
            // password credential; both must reach the database.
            await new Persistence.User(_server).UpdateDatabaseAsync(new[] { stored, bob });
        }
        finally
        {
            if (Directory.Exists(_server.ServerSettings.MetadataFolder))
                Directory.Delete(_server.ServerSettings.MetadataFolder, true);
        }

        Assert.Equal("Anna", (await DatabaseOperations.GetUserAsync(_server.WorkflowRuntime, ann.Id))!.Name);
        // Bob can sign in with pw, so the salt and hash made by PasswordHelper were stored as
        // given.
        Assert.IsType<SuccessResponse>(await _server.AuthenticateAsync(null, login, "pw", null, false));
    }

    private static async Task<string> ReadBodyAsync(ServerResponse response)
    {
        using var body = new MemoryStream();
        // The body is written into memory and decoded as UTF-8.
        await response.WriteStream(body);
        return Encoding.UTF8.GetString(body.ToArray());
    }
}
