using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.WorkflowServer.Initializing;
using RenvoVio.WorkflowServer.Model.Users;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The server as the program starts it: WorkflowServerInitializer reads config.json (the given
/// database; neither the sign-in server, whose in-memory client store one process shares, nor the
/// Workflow API's security) from a temporary current folder and serves on a free loopback port.
/// Holds the document scheme: Draft (Submit by the CheckUser actor ann) to Review (Approve by the
/// CheckRole actor Reviewer) to Done.
/// </summary>
internal sealed class ServerOnDatabase : IAsyncDisposable
{
    public const string SchemeCode = "Document";

    private const string Scheme = """
        <Process Name="Document">
          <Actors>
            <Actor Name="Author" Rule="CheckUser" Value="ann" />
            <Actor Name="Reviewer" Rule="CheckRole" Value="Reviewer" />
          </Actors>
          <Commands><Command Name="Submit" /><Command Name="Approve" /></Commands>
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" />
            <Activity Name="Review" State="Review" IsForSetState="true" />
            <Activity Name="Done" State="Done" IsFinal="true" IsForSetState="true" />
          </Activities>
          <Transitions>
            <Transition Name="Submit" From="Draft" To="Review" Classifier="Direct">
              <Restrictions><Restriction Type="Allow" NameRef="Author" /></Restrictions>
              <Triggers><Trigger Type="Command" NameRef="Submit" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
            <Transition Name="Approve" From="Review" To="Done" Classifier="Direct">
              <Restrictions><Restriction Type="Allow" NameRef="Reviewer" /></Restrictions>
              <Triggers><Trigger Type="Command" NameRef="Approve" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
        </Process>
        """;

    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private readonly string _previousConfigFile = WorkflowServerRuntime.ConfigFilePath;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "wfs_" + Guid.NewGuid().ToString("N"));
    private IWebHost _host;

    public WorkflowServerRuntime Server { get; private set; }

    public HttpClient Client { get; private set; }

    public static async Task<ServerOnDatabase> StartAsync(string provider, string connectionString, string schemaName = null)
    {
        var server = new ServerOnDatabase();
        Directory.CreateDirectory(server._folder);
        Directory.SetCurrentDirectory(server._folder);
        int port;
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        WorkflowServerRuntime.ConfigFilePath = "config.json";
        File.WriteAllText("config.json", JsonConvert.SerializeObject(new
        {
            Provider = provider, ConnectionString = connectionString, SchemaName = schemaName,
            Url = $"http://localhost:{port}/", DisableOpenIddictServer = true, WorkflowApi = new { DisableSecurity = true }
        }));
        var initializer = new WorkflowServerInitializer(false, false);
        var (success, host) = initializer.BuildWebHost(_ => { });
        server.Server = initializer.WorkflowServer;
        server._host = host;
        if (!success)
        {
            await server.DisposeAsync();
            throw new InvalidOperationException("The server did not start.");
        }

        await host.StartAsync();
        server.Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        await ((IWorkflowProvider)server.Server.WorkflowRuntime.PersistenceProvider).SaveSchemeAsync(SchemeCode, false, null, Scheme, null, null);
        return server;
    }

    /// <summary>
    /// Users made as the admin panel makes them; the id of each, as an identity id.
    /// </summary>
    public async Task<string> CreateUserAsync(string login, params string[] roles) =>
        (await Server.WorkflowRuntime.UpdateUserAsync(new UserEditModel { Login = login, Password = "secret", Name = login, Roles = roles.ToList() })).Id.ToString();

    /// <summary>
    /// A Workflow API call (/workflow-api/...) that must succeed.
    /// </summary>
    public async Task<JsonElement> WorkflowApiAsync(string path, object body = null)
    {
        var response = body == null ? await Client.GetAsync("workflow-api/" + path) : await Client.PostAsJsonAsync("workflow-api/" + path, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// A legacy workflow API call (/workflowapi/...); its answer must report success.
    /// </summary>
    public async Task<JsonElement> LegacyApiAsync(string pathAndQuery)
    {
        var answer = await Client.GetFromJsonAsync<JsonElement>("workflowapi/" + pathAndQuery);
        Assert.True(answer.GetProperty("Success").GetBoolean(), answer.ToString());
        return answer;
    }

    /// <summary>
    /// The identity ids of the process's inbox, sorted, as the legacy API lists them; the Workflow
    /// API's inbox entries must be the same.
    /// </summary>
    public async Task<string[]> InboxAsync(Guid processId)
    {
        var legacy = (await LegacyApiAsync($"inbox/{processId}")).GetProperty("Item").EnumerateArray().Select(e => e.GetProperty("IdentityId").GetString());
        var entries = (await WorkflowApiAsync($"data/processes/{processId}/inbox-entries")).GetProperty("items").EnumerateArray().Select(e => e.GetProperty("identityId").GetString());
        Assert.Equal(legacy.Order(), entries.Order());
        return legacy.Order().ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_host != null)
            {
                await _host.StopAsync();
                await Server.WorkflowRuntime.ShutdownAsync(-1);
                _host.Dispose();
            }
            Client?.Dispose();
        }
        finally
        {
            WorkflowServerRuntime.ConfigFilePath = _previousConfigFile;
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
        }
    }
}
