/*
 * Runs a real OpenLDAP server from a temporary folder and imports its users twice through the
 * admin panel's configapi request. StartSlapdAsync writes a config file and an LDIF file. It then
 * loads the entries into the database offline with slapadd, starts slapd on a chosen loopback port
 * and waits until the port accepts connections. The test builds the server runtime on the
 * fixture's PostgreSQL with the server's migrations applied, then runs the import, narrows the
 * directory filter and runs it again. Each run's JSON counts and the stored users are checked.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider;
using WorkflowServer.Migrator.PostgreSQL.Migrations;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The admin panel's user import from a directory: an OpenLDAP server (slapd) started here on a
/// loopback port with its own config and database, and the server runtime on the local PostgreSQL.
/// </summary>
public class DirectoryImportTests : IClassFixture<PostgresFixture>, IDisposable
{
    private readonly PostgresFixture _fixture;
    /// <summary>
    /// One temporary folder per test class instance holds the config, the LDIF file and the
    /// database; Dispose removes it with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("slapd_").FullName;

    public DirectoryImportTests(PostgresFixture fixture) => _fixture = fixture;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The base entry plus two people; only the first has a mail attribute, and the asserts read
    /// cn, mail and uid back as name, email and external id.
    /// </summary>
    private const string Entries = """
        dn: dc=example,dc=org
        objectClass: dcObject
        objectClass: organization
        o: Example
        dc: example

        dn: uid=ann,dc=example,dc=org
        objectClass: inetOrgPerson
        uid: ann
        cn: Ann Lee
        sn: Lee
        mail: ann@example.org

        dn: uid=bob,dc=example,dc=org
        objectClass: inetOrgPerson
        uid: bob
        cn: Bob Roe
        sn: Roe
        """;

    private async Task<Process> StartSlapdAsync(int port)
    {
        // The database directory must exist before slapadd writes into it, as the config points
        // there.
        Directory.CreateDirectory(Path.Combine(_folder, "db"));
        File.WriteAllText(Path.Combine(_folder, "slapd.conf"), $"""
            include /etc/ldap/schema/core.schema
            include /etc/ldap/schema/cosine.schema
            include /etc/ldap/schema/inetorgperson.schema
            modulepath /usr/lib/ldap
            moduleload back_mdb
            database mdb
            suffix dc=example,dc=org
            rootdn cn=admin,dc=example,dc=org
            rootpw secret
            directory {_folder}/db
            """);
        File.WriteAllText(Path.Combine(_folder, "entries.ldif"), Entries + "\n");
        // slapadd writes the entries straight into the database files and must finish before slapd
        // opens them, hence WaitForExit.
        Process.Start("/usr/sbin/slapadd", new[] { "-f", _folder + "/slapd.conf", "-l", _folder + "/entries.ldif" }).WaitForExit();
        // -d 0 keeps slapd in the foreground, so this Process handle stays the server and Kill
        // stops it; -h binds it to the loopback port only.
        var slapd = Process.Start("/usr/sbin/slapd", new[] { "-d", "0", "-f", _folder + "/slapd.conf", "-h", $"ldap://127.0.0.1:{port}/" });
        // Polls by opening a TCP connection, waiting 100 ms between tries. The exception filter
        // retries only while i is below 50 and slapd is still running. So after 51 failed attempts
        // (about five seconds), or once slapd has exited, the SocketException reaches the test.
        for (var i = 0; ; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return slapd; }
            catch (SocketException) when (i < 50 && !slapd.HasExited) { await Task.Delay(100); }
        }
    }

    [Fact]
    public async Task DirectoryUsersAreAddedThenUpdatedOrLockedByTheNextImport()
    {
        // Binding to port 0 lets the operating system pick a free loopback port, which is read and
        // then released so slapd can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Applies the server's migrations, found in the assembly of
        // Migration2000010WorkflowServer, to the fixture database so the user tables exist.
        _fixture.Runtime.RunCustomMigration(typeof(Migration2000010WorkflowServer).Assembly);
        var provider = _fixture.CreateProvider();
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));
        var ldap = new LDAPConf { Host = "127.0.0.1", Port = port, Dn = "cn=admin,dc=example,dc=org", Pwd = "secret", DistinguishedName = "dc=example,dc=org" };
        var server = new WorkflowServerRuntime(new ServerSettings { Url = "http://localhost:8077/", Salt = "salt", DefaultLDAPConfig = ldap }, runtime);
        var context = new DefaultHttpContext();
        // The same request, naming the users operation and its importusers suboperation, is sent
        // to ConfigApiProcessingAsync for both imports.
        context.Request.QueryString = new QueryString("?operation=users&suboperation=importusers");

        using var slapd = await StartSlapdAsync(port);
        try
        {
            // First import: both directory entries are returned and both are new, so Added and
            // Returned are 2 and nothing is locked or updated.
            Assert.Contains("\"Added\":2,\"Locked\":0,\"Updated\":0,\"Returned\":2", await ReadBodyAsync(await server.ConfigApiProcessingAsync(context.Request)));
            var ann = (await DatabaseOperations.GetAllUsersAsync(runtime)).Single(u => u.ExternalId == "ann");
            Assert.Equal(("Ann Lee", "ann@example.org"), (ann.Name, ann.Email));
            // The domain credential's login is expected to be the base DN's dc parts joined with a
            // dot, then a backslash and the uid.
            Assert.Equal(@"example.org\ann", Assert.Single(ann.Credentials, c => c.AuthType == AuthTypes.Domain).Login);

            // Bob is no longer found: he is locked, and Ann is matched to the user she already has.
            var narrowed = server.DirectoryAccessSync.Settings;
            narrowed.Filter = "(uid=ann)";
            // The changed settings are saved before the second import, which then searches with
            // the narrower filter.
            await server.DirectoryAccessSync.UpdateSettingsAsync(narrowed);
            // Counts for that run: one entry returned and updated, none added, one locked.
            Assert.Contains("\"Added\":0,\"Locked\":1,\"Updated\":1,\"Returned\":1", await ReadBodyAsync(await server.ConfigApiProcessingAsync(context.Request)));
            var users = await DatabaseOperations.GetAllUsersAsync(runtime);
            // Sorted by external id so the comparison does not depend on the order
            // GetAllUsersAsync returns.
            Assert.Equal(new[] { ("ann", false), ("bob", true) }, users.Select(u => (u.ExternalId, u.IsLocked)).OrderBy(u => u.ExternalId));
        }
        finally { slapd.Kill(); }
    }

    /// <summary>
    /// Writes the response into a memory buffer and decodes it as UTF-8, so the JSON counts can be
    /// searched as text.
    /// </summary>
    private static async Task<string> ReadBodyAsync(ServerResponse response)
    {
        using var body = new MemoryStream();
        await response.WriteStream(body);
        return Encoding.UTF8.GetString(body.ToArray());
    }
}
