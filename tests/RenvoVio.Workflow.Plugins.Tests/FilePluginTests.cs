using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using FubarDev.FtpServer;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.Workflow.Plugins.Tests;

/// <summary>
/// The FilePlugin, added with WithPlugin, run by the runtime from a test scheme on PostgreSQL,
/// working in a temporary folder of its own.
/// </summary>
public partial class FilePluginTests : IClassFixture<PostgresFixture>, IDisposable
{
    private readonly PostgresFixture _fixture;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("fileplugin_").FullName;

    public FilePluginTests(PostgresFixture fixture) => _fixture = fixture;

    public void Dispose() => Directory.Delete(_root, true);

    private string At(string relative) => Path.Combine(_root, relative);

    /// <summary>Saves the scheme, runs the test on a started runtime with a FilePlugin, shuts it down.</summary>
    private async Task RunAsync(string scheme, Func<WorkflowRuntime, string, Task> test)
    {
        // The Name attribute is the scheme code used to save the scheme and to create instances.
        var code = XElement.Parse(scheme).Attribute("Name")!.Value;
        var provider = _fixture.CreateProvider();
        await provider.SaveSchemeAsync(code, false, null, scheme, null, null);
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider))
            .WithPlugin(new FilePlugin());
        await runtime.StartAsync();
        try { await test(runtime, code); }
        finally { await runtime.ShutdownAsync(-1); }
    }

    /// <summary>A straight run Start → ... → Done, each activity calling the given plugin actions in order.</summary>
    private static string Chain(string name, params (string Activity, (string Action, object Parameter)[] Actions)[] steps)
    {
        // Only the first activity is initial. Actions are ordered from 1 by position. The JSON
        // parameters sit in CDATA, so quotes and paths need no XML escaping.
        var activities = steps.Select((s, i) => $"<Activity Name=\"{s.Activity}\" State=\"{s.Activity}\"{(i == 0 ? " IsInitial=\"true\"" : "")}><Implementation>"
            + string.Concat(s.Actions.Select((a, order) => $"<ActionRef Order=\"{order + 1}\" NameRef=\"{a.Action}\"><ActionParameter><![CDATA[{JObject.FromObject(a.Parameter)}]]></ActionParameter></ActionRef>"))
            + "</Implementation></Activity>");
        // Zip pairs each name with the next. For steps A and B this gives A→B and B→Done.
        var names = steps.Select(s => s.Activity).Append("Done").ToList();
        var transitions = names.Zip(names.Skip(1), (from, to) => Auto(from, to, Always));
        return $"<Process Name=\"{name}\"><Activities>{string.Concat(activities)}<Activity Name=\"Done\" State=\"Done\" IsFinal=\"true\" /></Activities>"
            + $"<Transitions>{string.Concat(transitions)}</Transitions></Process>";
    }

    /// <summary>
    /// Auto triggers run the process to the end inside CreateInstanceAsync, with no commands.
    /// </summary>
    private static string Auto(string from, string to, string condition) =>
        $"<Transition Name=\"{from}{to}\" From=\"{from}\" To=\"{to}\" Classifier=\"Direct\"><Triggers><Trigger Type=\"Auto\" /></Triggers><Conditions>{condition}</Conditions></Transition>";

    private static string If(string name, object parameter) =>
        $"<Condition Type=\"Action\" NameRef=\"{name}\"><ActionParameter><![CDATA[{JObject.FromObject(parameter)}]]></ActionParameter></Condition>";

    private const string Always = "<Condition Type=\"Always\" />", Otherwise = "<Condition Type=\"Otherwise\" />";

    [Fact]
    public async Task FileAndDirectoryActionsCreateCopyMoveDeleteAndListFiles()
    {
        File.WriteAllText(At("source.txt"), "hello");
        var scheme = Chain("LocalFiles",
            ("Arrange", new (string, object)[]
            {
                ("DirectoryCreate", new { Path = At("box/inner") }),
                ("FileCopy", new { Path = At("source.txt"), PathForCopy = At("box/copy.txt") }),
                ("FileMove", new { Path = At("box/copy.txt"), PathForMove = At("box/inner/moved.txt") }),
                ("FilesListCopy", new { FilesListCopy = $"{At("source.txt")} => {At("box/one.txt")}, {At("source.txt")} => {At("box/two.txt")}" }),
                ("FileDelete", new { Path = At("source.txt") }),
            }),
            ("List", new (string, object)[]
            {
                ("DirectoryGetFiles", new { DirectoryGetFiles = $"{At("box")} => Files", IdentifyByFullName = "true", ParameterPurpose = "Persistence",
                    SubDirectory = "true", MaskSubDirectories = "*", MaskFiles = "*" }),
            }));
        await RunAsync(scheme, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId);
            Assert.Equal("Done", instance.CurrentActivityName);
            Assert.False(File.Exists(At("source.txt")));
            Assert.False(File.Exists(At("box/copy.txt")));
            Assert.Equal("hello", File.ReadAllText(At("box/inner/moved.txt")));
            // With IdentifyByFullName true, the key is the full folder path. SubDirectory true
            // includes inner/moved.txt.
            var listed = Assert.Single(instance.GetParameter<Dictionary<string, List<string>>>("Files"));
            Assert.Equal(At("box"), listed.Key);
            // copy.txt is absent because FileMove took it. Sorting uses ordinal order so the
            // comparison is stable.
            Assert.Equal(new[] { At("box/inner/moved.txt"), At("box/one.txt"), At("box/two.txt") }, listed.Value.OrderBy(p => p, StringComparer.Ordinal));
        });
    }

    [Fact]
    public async Task CompressedFolderAndFilesUnpackToTheSameContents()
    {
        Directory.CreateDirectory(At("data/sub"));
        File.WriteAllText(At("data/a.txt"), "alpha");
        File.WriteAllText(At("data/sub/b.txt"), "beta");
        object Pack(string type, string archive) => new { ArchivePath = At(archive), DirectoryPath = At("data"), SubDirectory = "true",
            MaskSubDirectories = "*", MaskFiles = "*", ArchiveType = type };
        object Unpack(string type, string archive, string folder) => new { ArchivePath = At(archive), DirectoryPath = At(folder), ArchiveType = type };
        var scheme = Chain("Archives",
            ("Pack", new (string, object)[]
            {
                ("DirectoryCompress", Pack("ZIP", "folder.zip")),
                ("DirectoryCompress", Pack("TarGZ", "folder.tar.gz")),
                ("FilesCompress", new { ArchivePath = At("files.zip"), FilesPaths = $"{At("data/a.txt")}, {At("data/sub/b.txt")}", MaskFiles = "*.txt", ArchiveType = "ZIP" }),
            }),
            ("Unpack", new (string, object)[]
            {
                ("FileUncompress", Unpack("ZIP", "folder.zip", "unzipped")),
                ("FileUncompress", Unpack("TarGZ", "folder.tar.gz", "untarred")),
                ("FileUncompress", Unpack("ZIP", "files.zip", "flat")),
            }));
        await RunAsync(scheme, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
            // The folder ZIP keeps "data" as its top folder, but the TarGZ does not. The files ZIP
            // drops sub/, so b.txt unpacks flat.
            Assert.Equal(("alpha", "beta"), (File.ReadAllText(At("unzipped/data/a.txt")), File.ReadAllText(At("unzipped/data/sub/b.txt"))));
            Assert.Equal(("alpha", "beta"), (File.ReadAllText(At("untarred/a.txt")), File.ReadAllText(At("untarred/sub/b.txt"))));
            Assert.Equal(("alpha", "beta"), (File.ReadAllText(At("flat/a.txt")), File.ReadAllText(At("flat/b.txt"))));
        });
    }

    /// <summary>
    /// The OS picks an unused port, which is released so the server under test can bind it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task FilesAndFoldersGoUpToAnFtpServerAndComeBack()
    {
        var port = FreePort();
        Directory.CreateDirectory(At("server"));
        Directory.CreateDirectory(At("local/folder/sub"));
        File.WriteAllText(At("local/report.txt"), "report");
        File.WriteAllText(At("local/folder/sub/c.txt"), "gamma");
        var services = new ServiceCollection().AddLogging()
            .Configure<FtpServerOptions>(o => { o.ServerAddress = "127.0.0.1"; o.Port = port; })
            .Configure<DotNetFileSystemOptions>(o => o.RootPath = At("server"))
            .AddFtpServer(builder => builder.UseDotNetFileSystem().EnableAnonymousAuthentication());
        await using var serviceProvider = services.BuildServiceProvider();
        var server = serviceProvider.GetRequiredService<IFtpServerHost>();
        await server.StartAsync(CancellationToken.None);
        // By convention, an anonymous FTP login sends an e-mail address as its password.
        object Ftp(string local, string remote) => new { Protocol = "FTP", Host = "127.0.0.1", Port = port.ToString(), Username = "anonymous",
            Password = "flow@example.com", LocalPath = At(local), RemotePath = remote };
        var scheme = Chain("Ftp",
            ("Upload", new (string, object)[] { ("FileUpload", Ftp("local/report.txt", "/report.txt")), ("DirectoryUpload", Ftp("local/folder", "/folder")) }),
            ("Download", new (string, object)[] { ("FileDownload", Ftp("back/report.txt", "/report.txt")), ("DirectoryDownload", Ftp("back/folder", "/folder")) }));
        try
        {
            await RunAsync(scheme, async (runtime, code) =>
            {
                var processId = Guid.NewGuid();
                await runtime.CreateInstanceAsync(code, processId);
                Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
                Assert.Equal(("report", "gamma"), (File.ReadAllText(At("server/report.txt")), File.ReadAllText(At("server/folder/sub/c.txt"))));
                Assert.Equal(("report", "gamma"), (File.ReadAllText(At("back/report.txt")), File.ReadAllText(At("back/folder/sub/c.txt"))));
            });
        }
        finally { await server.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task FileDownloadOverHttpSavesTheServedContent()
    {
        var port = FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        // The listener answers exactly one request and returns its path, so the test can check
        // which URL was fetched.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("price list"));
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });
        var scheme = Chain("Http", ("Fetch", new (string, object)[]
        {
            ("FileDownload", new { Protocol = "HTTP", URL = $"http://127.0.0.1:{port}/files/prices.txt", LocalPath = At("prices.txt") }),
        }));
        await RunAsync(scheme, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            // The wait is bounded, so a request that never arrives fails the test instead of
            // hanging it.
            Assert.Equal("/files/prices.txt", await served.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
            Assert.Equal("price list", File.ReadAllText(At("prices.txt")));
        });
    }

    [Fact]
    public async Task CopyOfAMissingFileFailsTheProcessAtThatStep()
    {
        var scheme = Chain("Missing", ("Copy", new (string, object)[] { ("FileCopy", new { Path = At("absent.txt"), PathForCopy = At("copy.txt") }) }));
        await RunAsync(scheme, async (runtime, code) =>
        {
            var errors = new List<Exception>();
            // The handler sees the original exception. CreateInstanceAsync itself throws a
            // ProcessExecutionException.
            runtime.OnWorkflowErrorAsync += (_, e, _) => { errors.Add(e.Exception); return Task.CompletedTask; };
            var processId = Guid.NewGuid();
            await Assert.ThrowsAsync<ProcessExecutionException>(() => runtime.CreateInstanceAsync(code, processId));
            Assert.IsType<FileNotFoundException>(Assert.Single(errors));
            // The failed step is not left: the process stays at Copy and no copy is written.
            Assert.Equal("Copy", await runtime.GetCurrentActivityNameAsync(processId));
            Assert.False(File.Exists(At("copy.txt")));
        });
    }

    [Fact]
    public async Task FilesListExistsJoinsTheChecksWithAndOrOr()
    {
        var files = $"{At("x.txt")}, {At("y.txt")}";
        var scheme = $"""
            <Process Name="Exists">
              <Activities>
                <Activity Name="Check" State="Check" IsInitial="true" />
                <Activity Name="All" State="All" IsFinal="true" />
                <Activity Name="Some" State="Some" IsFinal="true" />
                <Activity Name="None" State="None" IsFinal="true" />
              </Activities>
              <Transitions>
                {Auto("Check", "All", If("FilesListExists", new { FilesListExists = files, Concatenation = "And" }))}
                {Auto("Check", "Some", If("FilesListExists", new { FilesListExists = files, Concatenation = "Or" }))}
                {Auto("Check", "None", Otherwise)}
              </Transitions>
            </Process>
            """;
        await RunAsync(scheme, async (runtime, code) =>
        {
            // With both files present, And and Or both hold, and the test expects All. With only
            // y.txt, just Or holds. With none, Otherwise applies.
            foreach (var (present, expected) in new[] { (new[] { "x.txt", "y.txt" }, "All"), (new[] { "y.txt" }, "Some"), (new string[0], "None") })
            {
                // Each case starts from neither file. File.Delete does not throw when the file is
                // missing.
                foreach (var name in new[] { "x.txt", "y.txt" })
                    File.Delete(At(name));
                foreach (var name in present)
                    File.WriteAllText(At(name), name);
                // The same scheme is reused, with a new process for each case.
                var processId = Guid.NewGuid();
                await runtime.CreateInstanceAsync(code, processId);
                Assert.Equal(expected, await runtime.GetCurrentActivityNameAsync(processId));
            }
        });
    }
}
