using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.WorkflowServer.Model.Users;
using WorkflowServer.Tests;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The server (TestServer) on the given database, the Workflow API's security off. Holds the
/// document scheme: Draft (Submit by the CheckUser actor ann) to Review (Approve by the CheckRole
/// actor Reviewer) to Done.
/// </summary>
internal sealed class ServerOnDatabase : TestServer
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

    public WorkflowServerRuntime Server => Initializer.WorkflowServer;

    public static async Task<ServerOnDatabase> StartAsync(string provider, string connectionString, string schemaName = null)
    {
        var server = new ServerOnDatabase();
        try
        {
            await server.StartAsync(new { Provider = provider, ConnectionString = connectionString, SchemaName = schemaName, WorkflowApi = new { DisableSecurity = true } });
        }
        catch
        {
            await server.DisposeAsync();
            throw;
        }

        await ((IWorkflowProvider)server.Runtime.PersistenceProvider).SaveSchemeAsync(SchemeCode, false, null, Scheme, null, null);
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
}
