/*
 * Runs plugin steps from small schemes and checks what they sent over HTTP or what they stored.
 * RunAsync saves each scheme under its Name attribute, starts a runtime with the given plugins,
 * runs the test body and always shuts the runtime down. Act, Auto and OnCommand build the scheme
 * fragments. Serve gives the HTTP steps a loopback listener that records each request body. The
 * other tests read a stored process parameter or an assignment back through the runtime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// Plugin steps run by the runtime from a test scheme on PostgreSQL, checked by what they send or store.
/// </summary>
public class PluginStepResultsTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;
    public PluginStepResultsTests(PostgresFixture fixture) => _fixture = fixture;

    private async Task RunAsync(string scheme, IWorkflowPlugin[] plugins, Func<WorkflowRuntime, string, Task> test)
    {
        // The scheme code is taken from the Process Name attribute, so each test's scheme names
        // itself.
        var code = XElement.Parse(scheme).Attribute("Name")!.Value;
        var provider = _fixture.CreateProvider();
        await provider.SaveSchemeAsync(code, false, null, scheme, null, null);
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));
        // Plugins are registered in array order.
        foreach (var plugin in plugins)
            runtime.WithPlugin(plugin);
        await runtime.StartAsync();
        try { await test(runtime, code); }
        finally { await runtime.ShutdownAsync(-1); }
    }

    /// <summary>
    /// The parameter goes inside CDATA, so JSON with quotes and braces reaches the action
    /// unescaped.
    /// </summary>
    private static string Act(string name, string parameter) =>
        $"<Implementation><ActionRef Order=\"1\" NameRef=\"{name}\"><ActionParameter><![CDATA[{parameter}]]></ActionParameter></ActionRef></Implementation>";

    /// <summary>
    /// The transition is named from + to, for example "CallDone".
    /// </summary>
    private static string Auto(string from, string to, string condition) =>
        $"<Transition Name=\"{from}{to}\" From=\"{from}\" To=\"{to}\" Classifier=\"Direct\"><Triggers><Trigger Type=\"Auto\" /></Triggers><Conditions>{condition}</Conditions></Transition>";

    /// <summary>
    /// The transition is named after its command, allowed only to the given actor, and always taken
    /// once the command runs.
    /// </summary>
    private static string OnCommand(string command, string from, string to, string actor) =>
        $"<Transition Name=\"{command}\" From=\"{from}\" To=\"{to}\" Classifier=\"Direct\"><Restrictions><Restriction Type=\"Allow\" NameRef=\"{actor}\" /></Restrictions>"
        + $"<Triggers><Trigger Type=\"Command\" NameRef=\"{command}\" /></Triggers><Conditions><Condition Type=\"Always\" /></Conditions></Transition>";

    private const string Always = "<Condition Type=\"Always\" />";

    /// <summary>An HTTP server on a free loopback port answering every request with the reply; it records the request bodies.</summary>
    private static (HttpListener Listener, string Url, ConcurrentQueue<string> Bodies) Serve(string reply)
    {
        // Binding to port 0 lets the OS pick a free port. The probe is stopped so the HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        var bodies = new ConcurrentQueue<string>();
        // A background loop that is not awaited. It stores each request body before writing the
        // reply and runs while the listener is listening.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                    bodies.Enqueue(await reader.ReadToEndAsync());
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        });
        // The prefix covers the whole port, so requests to /hook reach the listener.
        return (listener, $"http://127.0.0.1:{port}/hook", bodies);
    }

    [Fact]
    public async Task JsonPostWithoutParametersSendsTheProcessIdAndScheme()
    {
        var (listener, url, bodies) = Serve("{}");
        // Disposing the listener at the end of the test stops it, which ends the serving loop.
        using var _ = listener;
        var scheme = $"""
            <Process Name="EmptyPost">
              <Activities>
                <Activity Name="Call" State="Call" IsInitial="true" IsForSetState="true">{Act("HTTPRequest", $"{{\"Url\":\"{url}\",\"Post\":\"true\",\"ContentType\":\"Json\"}}")}</Activity>
                <Activity Name="Done" State="Done" IsFinal="true" />
              </Activities>
              <Transitions>{Auto("Call", "Done", Always)}</Transitions>
            </Process>
            """;
        await RunAsync(scheme, new IWorkflowPlugin[] { new BasicPlugin() }, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
            // Single requires exactly one request. Its JSON body carries the process id and the
            // scheme code even though no parameters were configured.
            var body = JObject.Parse(Assert.Single(bodies));
            Assert.Equal((processId.ToString(), code), ((string)body["processId"]!, (string)body["scheme"]!));
        });
    }

    [Fact]
    public async Task UrlencodedCheckRequestSendsEachNameValuePairAsAFormField()
    {
        // The reply "true" makes the CheckHTTPRequest condition hold, so Check goes to Yes. Any
        // other outcome would fall to the Otherwise transition into No.
        var (listener, url, bodies) = Serve("true");
        using var _ = listener;
        // The Parameters string holds semicolon-separated name=value pairs, here a=1 and b=2.
        var check = $"{{\"Url\":\"{url}\",\"Post\":\"true\",\"ContentType\":\"Urlencoded\",\"Parameters\":\"a=1;b=2\"}}";
        var scheme = $"""
            <Process Name="FormCheck">
              <Activities>
                <Activity Name="Check" State="Check" IsInitial="true" IsForSetState="true" />
                <Activity Name="Yes" State="Yes" IsFinal="true" />
                <Activity Name="No" State="No" IsFinal="true" />
              </Activities>
              <Transitions>
                {Auto("Check", "Yes", $"<Condition Type=\"Action\" NameRef=\"CheckHTTPRequest\"><ActionParameter><![CDATA[{check}]]></ActionParameter></Condition>")}
                {Auto("Check", "No", "<Condition Type=\"Otherwise\" />")}
              </Transitions>
            </Process>
            """;
        await RunAsync(scheme, new IWorkflowPlugin[] { new BasicPlugin() }, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            Assert.Equal("Yes", await runtime.GetCurrentActivityNameAsync(processId));
            Assert.True(bodies.TryPeek(out var sent));
            var form = HttpUtility.ParseQueryString(sent);
            // The configured pairs come first as form fields, followed by processId and scheme.
            Assert.Equal(new[] { "a", "b", "processId", "scheme" }, form.AllKeys);
            Assert.Equal(("1", "2", processId.ToString()), (form["a"], form["b"], form["processId"]));
        });
    }

    [Fact]
    public async Task GetOutboxReadsTheOutboxOfTheConfiguredIdentity()
    {
        var scheme = $"""
            <Process Name="Outbox">
              <Actors><Actor Name="Manager" Rule="CheckRole" Value="Manager" /></Actors>
              <Commands><Command Name="Approve" /><Command Name="Report" /></Commands>
              <Activities>
                <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" />
                <Activity Name="Approved" State="Approved" IsForSetState="true" />
                <Activity Name="Reported" State="Reported" IsFinal="true">{Act("GetOutbox", "{\"ParameterName\":\"BossOutbox\",\"IdentityId\":\"boss\"}")}</Activity>
              </Activities>
              <Transitions>{OnCommand("Approve", "Draft", "Approved", "Manager")}{OnCommand("Report", "Approved", "Reported", "Manager")}</Transitions>
            </Process>
            """;
        // CheckRole is resolved through UsersInRoleAsync, and only the role "Manager" maps to the
        // identity boss.
        var basic = new BasicPlugin { UsersInRoleAsync = (role, _) => Task.FromResult<IEnumerable<string>>(role == "Manager" ? new[] { "boss" } : Array.Empty<string>()) };
        await RunAsync(scheme, new IWorkflowPlugin[] { basic, new ApprovalPlugin() }, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            // The first call executes Approve in Draft and the second executes Report in Approved,
            // each being the only command boss can run. Entering Reported runs GetOutbox for boss
            // into BossOutbox.
            await runtime.ExecuteCommandAsync(Assert.Single(await runtime.GetAvailableCommandsAsync(processId, "boss")), "boss");
            await runtime.ExecuteCommandAsync(Assert.Single(await runtime.GetAvailableCommandsAsync(processId, "boss")), "boss");
            var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId);
            Assert.Equal("Reported", instance.CurrentActivityName);
            // After executing two commands on this process, boss's outbox is expected to include
            // it.
            Assert.Contains(instance.GetParameter<List<OutboxItem>>("BossOutbox"), o => o.ProcessId == processId);
        });
    }

    [Fact]
    public async Task AssignmentChangeHandsTheAssignmentsOfAnActorGivenByNameToTheNewExecutor()
    {
        // Creates the Review assignment with the Manager actor as its executor.
        const string create = "{\"AssignmentCode\":\"Review\",\"AssignmentName\":\"Review\",\"Executors\":[{\"Value\":\"Manager\",\"IsActor\":true}],"
            + "\"IsActive\":\"true\",\"Observers\":[],\"Tags\":[]}";
        // Replaces the executor given as the actor Manager with the identity deputy. Every Change*
        // flag is false, so nothing else about the assignment changes.
        const string change = "{\"AssignmentCode\":\"Review\",\"ReplacementExecutors\":[{\"OldExecutor\":{\"Value\":\"Manager\",\"IsActor\":true},"
            + "\"NewExecutor\":{\"Identity\":\"deputy\"}}],\"ChangeStatus\":\"false\",\"ChangeState\":\"false\",\"ChangeDeadlineToStart\":\"false\","
            + "\"ChangeDeadlineToComplete\":\"false\",\"ChangeTags\":\"false\",\"ChangeObservers\":\"false\"}";
        var scheme = $"""
            <Process Name="Handover">
              <Actors><Actor Name="Manager" Rule="CheckRole" Value="Managers" /></Actors>
              <Activities>
                <Activity Name="Assign" State="Assign" IsInitial="true" IsForSetState="true">{Act("AssignmentCreate", create)}</Activity>
                <Activity Name="Hand" State="Hand">{Act("AssignmentChange", change)}</Activity>
                <Activity Name="Done" State="Done" IsFinal="true" />
              </Activities>
              <Transitions>{Auto("Assign", "Hand", Always)}{Auto("Hand", "Done", Always)}</Transitions>
            </Process>
            """;
        // The role here is "Managers", matching this scheme's Actor Value.
        var basic = new BasicPlugin { UsersInRoleAsync = (role, _) => Task.FromResult<IEnumerable<string>>(role == "Managers" ? new[] { "boss" } : Array.Empty<string>()) };
        await RunAsync(scheme, new IWorkflowPlugin[] { basic, new AssignmentPlugin() }, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
            // Single shows that the change updated the one Review assignment instead of adding a
            // second one.
            var assignment = Assert.Single(await runtime.PersistenceProvider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, false).CodeEquals("Review", false), null, null));
            Assert.Equal("deputy", assignment.Executor);
        });
    }
}
