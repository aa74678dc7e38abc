using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Initializing;
using Xunit;

namespace WorkflowServer.Tests;

/// <summary>
/// The designer's palette on a started server: the activities of the plugins the server adds.
/// </summary>
public class PaletteTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public PaletteTests(PostgresFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task GetCustomActivitiesListsTheActivitiesOfTheBasicLoopFilesAndBpmnPlugins()
    {
        await using var server = new TestServer();
        await server.StartAsync(new { Provider = "Postgres", _fixture.ConnectionString, _fixture.SchemaName }, new WorkflowServerInitializer(true, false, false));

        var response = await server.Client.GetAsync("designerapi?operation=getcustomactivities");
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, body);

        var types = JArray.Parse(body).Select(a => (string)a["Type"]).ToList();
        // Basic, Loop, the Files plugin's file, list, directory, compress and FTP providers, BPMN.
        foreach (var type in new[] { "SetParameter", "ClearApprovers", "StartLoopFor", "FileWrite", "FilesListDelete", "DirectoryCreate", "DirectoryCompress",
                     "FileDownload", "DirectoryUpload", "BpmnStartEvent" })
            Assert.Contains(type, types);
    }
}
