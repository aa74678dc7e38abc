using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer;
using RenvoVio.WorkflowServer.Initializing;
using Xunit;

namespace WorkflowServer.Tests;

/// <summary>
/// A server of a test, started as the program starts it: config.json (the caller's settings and the
/// Url, a free loopback port) in a temporary current folder, WorkflowServerInitializer's web host.
/// Disposing it stops the server and restores the current folder and the config file path.
/// </summary>
public class TestServer : IAsyncDisposable
{
    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private readonly string _previousConfigFile = WorkflowServerRuntime.ConfigFilePath;
    private readonly string _folder = Directory.CreateTempSubdirectory("wfs_").FullName;
    private IWebHost _host;

    public TestServer(string scheme = "http")
    {
        Directory.SetCurrentDirectory(_folder);
        WorkflowServerRuntime.ConfigFilePath = "config.json";
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"{scheme}://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/";
    }

    public string Url { get; }

    public WorkflowServerInitializer Initializer { get; private set; }

    public WorkflowRuntime Runtime => Initializer.WorkflowServer.WorkflowRuntime;

    public HttpClient Client { get; private set; }

    public void WriteConfig(object settings)
    {
        var config = JObject.FromObject(settings);
        config["Url"] = Url;
        File.WriteAllText("config.json", config.ToString());
    }

    /// <summary>
    /// Writes config.json and starts the server through the initializer given (else a plain one).
    /// </summary>
    public async Task StartAsync(object settings, WorkflowServerInitializer initializer = null, Action<WorkflowServerRuntime> workflowServer = null)
    {
        WriteConfig(settings);
        Initializer = initializer ?? new WorkflowServerInitializer(false, false);
        var (success, host) = Initializer.BuildWebHost(workflowServer ?? (_ => { }));
        Assert.True(success);
        _host = host;
        await _host.StartAsync();
        Client = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            Client?.Dispose();
            if (_host != null)
            {
                await _host.StopAsync();
                await Runtime.ShutdownAsync(-1);
                _host.Dispose();
            }
        }
        finally
        {
            WorkflowServerRuntime.ConfigFilePath = _previousConfigFile;
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
        }
    }
}
