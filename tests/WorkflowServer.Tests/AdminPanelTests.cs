/*
 * Tests the admin panel's configapi endpoint on servers started through TestServer. Each test
 * creates its own PostgresFixture or MySqlFixture, and the nested Server turns that fixture into
 * the config the server starts with. ConfigApiAsync posts form fields, requires HTTP 200 and
 * parses the JSON body. A failed operation is therefore seen in the body's success flag, whose key
 * is "success" or "Success" depending on the operation. One test starts a second server on the
 * same storage to check persistence. Another writes a config pointing at a closed port and
 * captures the console output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Logging;
using RenvoVio.Logging.Database;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.MySQL.Tests;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer;
using RenvoVio.WorkflowServer.Initializing;
using Xunit;

namespace WorkflowServer.Tests;

/// <summary>
/// The admin panel's /configapi on a server started as the program starts it (config.json in a
/// temporary current folder), each test on a storage of its own in the test PostgreSQL or MariaDB.
/// </summary>
public class AdminPanelTests
{
    /// <summary>
    /// Each theory runs once for PostgreSQL and once for MariaDB, through NewStorage.
    /// </summary>
    [Theory]
    [InlineData("Postgres")]
    [InlineData("Mysql")]
    public async Task SchemeListAnswersUpdateDeleteAndUnknownsInTheResultForm(string provider)
    {
        using var storage = NewStorage(provider);
        await using var server = new Server();
        await server.StartAsync(storage);

        // Updating a code with no stored scheme fails and names the code in the message.
        var missing = await server.ConfigApiAsync(("operation", "scheme"), ("suboperation", "update"), ("Code", "NoSuchScheme"));
        Assert.False((bool)missing["success"]);
        Assert.Equal("Scheme with code 'NoSuchScheme' wasn't found", (string)missing["message"]);

        // Deleting a code that does not exist is still reported as a success.
        var deleted = await server.ConfigApiAsync(("operation", "scheme"), ("suboperation", "delete"), ("SchemeCode", "NoSuchScheme"));
        Assert.True((bool)deleted["success"]);
        Assert.Equal("Scheme 'NoSuchScheme' deleted", (string)deleted["message"]);

        // An unrecognized suboperation is echoed back in the message.
        var unknown = await server.ConfigApiAsync(("operation", "scheme"), ("suboperation", "rename"));
        Assert.Equal("Unknown suboperation - rename", (string)unknown["message"]);
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("Mysql")]
    public async Task SchemeListStoresTheSchemeSettings(string provider)
    {
        using var storage = NewStorage(provider);
        await using var server = new Server();
        await server.StartAsync(storage);
        // The scheme is saved straight through the persistence provider so that the update below
        // finds it. It has one activity that is both initial and final.
        await ((IWorkflowProvider)server.Runtime.PersistenceProvider).SaveSchemeAsync("Invoice", false, null,
            "<Process Name=\"Invoice\"><Activities><Activity Name=\"Start\" State=\"Start\" IsInitial=\"true\" IsFinal=\"true\" /></Activities><Transitions /></Process>", null, null);

        // Every flag is sent as the string "true", and Tags as a JSON array inside a form field.
        var update = await server.ConfigApiAsync(("operation", "scheme"), ("suboperation", "update"), ("Code", "Invoice"), ("AutoStart", "true"),
            ("DeleteFinalized", "true"), ("DontFillIndox", "true"), ("DontPreExecute", "true"), ("DefaultForm", "invoice"), ("Tags", "[\"paid\"]"));
        Assert.True((bool)update["success"], (string)update["message"]);

        var list = await server.ConfigApiAsync(("operation", "scheme"), ("suboperation", "list"), ("Code", "Invoice"));
        // Listing by Code must give exactly one entry. Its keys come back camelCase even though
        // the update sent PascalCase names.
        var scheme = Assert.Single(list["result"]["list"]);
        Assert.All(new[] { "autoStart", "deleteFinalized", "dontFillIndox", "dontPreExecute" }, flag => Assert.True((bool)scheme[flag], flag));
        Assert.Equal("invoice", (string)scheme["defaultForm"]);
        Assert.Equal(new[] { "paid" }, scheme["tags"].Values<string>());
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("Mysql")]
    public async Task DatabaseLogShowsTheStoredEntries(string provider)
    {
        using var storage = NewStorage(provider);
        await using var server = new Server();
        await server.StartAsync(storage);
        // The entry is written straight into the database log. Only the reading side goes through
        // configapi.
        await DatabaseOperations.SaveLogMessagesAsync(server.Runtime,
            new[] { new LogEntry { Message = "Disk full", MessageTemplate = "Disk full", Level = LogLevels.Error, Timestamp = DateTime.Now, RuntimeId = "r1" } });

        // The request is an empty JSON object, with no filter.
        var page = await server.ConfigApiAsync(("operation", "logging"), ("suboperation", "getdatabaselog"), ("request", "{}"));

        Assert.Contains(page["Item"]["Entries"], e => (string)e["Message"] == "Disk full" && (int)e["Level"] == (int)LogLevels.Error);
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("Mysql")]
    public async Task PluginSettingsOutlastARestart(string provider)
    {
        using var storage = NewStorage(provider);
        // Serialized below as an array of one settings object, with custom parameters and request
        // headers to check they are stored.
        var basic = new
        {
            Name = "BasicPlugin", Enabled = false,
            Parameters = new Dictionary<string, string> { ["MailServerPort"] = "2525" },
            RequestHeaders = new Dictionary<string, string> { ["X-Tenant"] = "north" }
        };
        // The first server is disposed before the second one starts, so the second can find the
        // settings only in the storage.
        await using (var server = new Server())
        {
            await server.StartAsync(storage);
            Assert.True((bool)(await server.ConfigApiAsync(("operation", "updatepluginssettings"), ("data", JsonConvert.SerializeObject(new[] { basic }))))["Success"]);
        }

        await using var restarted = new Server();
        await restarted.StartAsync(storage);
        var plugins = (await restarted.ConfigApiAsync(("operation", "load")))["Item"]["PluginsSettings"];

        var stored = Assert.Single(plugins, p => (string)p["Name"] == "BasicPlugin");
        Assert.False((bool)stored["Enabled"]);
        Assert.Equal("2525", (string)stored["Parameters"]["MailServerPort"]);
        Assert.Equal("north", (string)stored["RequestHeaders"]["X-Tenant"]);
    }

    [Fact]
    public async Task ServerThatCannotStartSaysWhyOnTheConsole()
    {
        // The base TestServer is used because the server is never started. Only the config file is
        // written.
        await using var server = new TestServer();
        // Nothing listens on port 1 of the loopback.
        server.WriteConfig(new { Provider = "Postgres", ConnectionString = "Host=127.0.0.1;Port=1;Database=workflow_test;Username=workflow_test;Password=workflow_test;Timeout=2",
            DatabaseStartupRetry = new { Enabled = false } });
        // Console output is redirected to capture the startup message. The finally block restores
        // the original writer even if BuildWebHost throws, so later tests keep the real console.
        var console = Console.Out;
        using var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The first item of the returned tuple is false when the host could not be built.
            Assert.False(new WorkflowServerInitializer(false, false).BuildWebHost(_ => { }).Item1);
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains("could not connect to the database", output.ToString());
    }

    [Fact]
    public async Task CallbackTestAnswersAnUnknownMethod()
    {
        using var storage = NewStorage("Postgres");
        await using var server = new Server();
        await server.StartAsync(storage);

        // The server URL points at port 1, where nothing listens. An unknown method name must
        // still get an answer, which is checked below.
        var answer = await server.ConfigApiAsync(("operation", "testcallback"), ("method", "NoSuchMethod"),
            ("server", "{\"Url\":\"http://localhost:1/\"}"), ("parameters", "{}"));

        Assert.False((bool)answer["Success"]);
        Assert.Equal("Unknown method NoSuchMethod.", (string)answer["Message"]);
    }

    /// <summary>
    /// Any provider name other than "Postgres" gets MariaDB through MySqlFixture.
    /// </summary>
    private static IDisposable NewStorage(string provider) => provider == "Postgres" ? new PostgresFixture() : new MySqlFixture();

    private sealed class Server : TestServer
    {
        /// <summary>
        /// MariaDB is configured without a schema name. PostgreSQL passes the fixture's schema.
        /// </summary>
        public Task StartAsync(IDisposable storage) => StartAsync(storage is PostgresFixture postgres
            ? new { Provider = "Postgres", postgres.ConnectionString, postgres.SchemaName }
            : new { Provider = "Mysql", ((MySqlFixture)storage).ConnectionString, SchemaName = (string)null });

        /// <summary>
        /// The form pairs keep their order. Any status other than 200 fails the test with the body
        /// as the message.
        /// </summary>
        public async Task<JObject> ConfigApiAsync(params (string Key, string Value)[] form)
        {
            var response = await Client.PostAsync("configapi", new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JObject.Parse(body);
        }
    }
}
