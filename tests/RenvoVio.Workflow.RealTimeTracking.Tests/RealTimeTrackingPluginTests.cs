/*
 * Checks end to end that a command executed on the workflow runtime reaches a SignalR client as a
 * state message. An in-process test web host serves the tracking hub. The runtime, over PostgreSQL
 * from the shared fixture, gets the plugin built on that host's service provider, the container
 * where the tracking services were registered. The client joins the group for one process before
 * the command runs. The first message it receives is captured by a TaskCompletionSource, which the
 * test awaits with a timeout.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.Workflow.RealTimeTrackingPlugin;
using Xunit;

namespace RenvoVio.Workflow.RealTimeTracking.Tests;

/// <summary>
/// The plugin on a started runtime over PostgreSQL, its hub served by an in-process web host, and a
/// SignalR client that watches one process.
/// </summary>
public class RealTimeTrackingPluginTests : IClassFixture<PostgresFixture>
{
    /// <summary>
    /// Smallest process the test needs: one command, offered under an Always condition, moves an
    /// instance from Start to the final Done state, so any identity may run it and exactly one
    /// command is available.
    /// </summary>
    private const string Scheme = """
        <Process Name="Tracked">
          <Commands><Command Name="Go" /></Commands>
          <Activities>
            <Activity Name="Start" State="Start" IsInitial="true" IsForSetState="true" />
            <Activity Name="Done" State="Done" IsFinal="true" IsForSetState="true" />
          </Activities>
          <Transitions>
            <Transition Name="Go" From="Start" To="Done" Classifier="Direct">
              <Triggers><Trigger Type="Command" NameRef="Go" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
        </Process>
        """;

    private readonly PostgresFixture _fixture;
    public RealTimeTrackingPluginTests(PostgresFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task ClientWatchingAProcessIsSentItsStateWhenACommandMovesIt()
    {
        using var host = await new HostBuilder()
            .ConfigureWebHost(web => web.UseTestServer()
                .ConfigureServices(services => services.AddRouting().AddRealTimeTracking())
                .Configure(app => app.UseRouting().UseEndpoints(endpoints => endpoints.MapRealTimeTracking())))
            .StartAsync();

        var provider = _fixture.CreateProvider();
        // The scheme is stored under the code Tracked before the runtime starts, so
        // CreateInstanceAsync below can build the process from it.
        await provider.SaveSchemeAsync("Tracked", false, null, Scheme, null, null);
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider))
            .WithPlugin(new RealTimeTrackingPlugin.RealTimeTrackingPlugin(host.Services));
        await runtime.StartAsync();
        try
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync("Tracked", processId);

            var server = host.GetTestServer();
            await using var client = new HubConnectionBuilder()
                .WithUrl(new Uri(server.BaseAddress, "workflowHub"), options =>
                {
                    // Long polling keeps every request on plain HTTP through the test server's
                    // in-memory handler; the client's WebSocket transport would not go through
                    // HttpMessageHandlerFactory.
                    options.Transports = HttpTransportType.LongPolling;
                    options.HttpMessageHandlerFactory = _ => server.CreateHandler();
                })
                .Build();
            // Continuations run off the thread that completes the source, so the SignalR receive
            // loop calling TrySetResult does not go on to run the test's code; TrySetResult keeps
            // only the first message.
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.On<string>(NotifyMethods.ProcessChanged, state => received.TrySetResult(state));
            await client.StartAsync();
            // Joining comes after the connection starts and before the command runs, so the client
            // is registered for this process id by the time the change is sent.
            await client.InvokeAsync("JoinTracking", processId.ToString());

            // Assert.Single fails unless the scheme offers exactly one command to this user.
            var go = Assert.Single(await runtime.GetAvailableCommandsAsync(processId, "alice"));
            Assert.True((await runtime.ExecuteCommandAsync(go, "alice")).WasExecuted);

            // Waits up to ten seconds; WaitAsync throws TimeoutException if no message came, which
            // fails the test.
            var state = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains(processId.ToString(), state);
            Assert.Contains("Done", state);
        }
        finally
        {
            // Shutdown sits in finally so the runtime stops even when an assertion throws.
            await runtime.ShutdownAsync(-1);
        }
    }
}
