/*
 * Exercises the built-in plugins end to end. Each test writes a small scheme that calls plugin
 * actions and conditions, runs it on a fresh started runtime over PostgreSQL, and checks
 * parameters, current activities or persisted approval records. String helpers build the
 * Implementation, Condition and Transition fragments so the schemes stay short, and plugin
 * settings are passed as JSON in CDATA action parameters. The HTTP and mail tests start local
 * loopback servers on a free port and wait for the plugin's request or message before asserting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// The built-in plugins, added with WithPlugin, run by the runtime from a test scheme on PostgreSQL.
/// </summary>
public class BuiltInPluginsTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;
    public BuiltInPluginsTests(PostgresFixture fixture) => _fixture = fixture;

    /// <summary>Saves the scheme, runs the test on a started runtime with the plugins, shuts it down.</summary>
    private async Task RunAsync(string scheme, IWorkflowPlugin[] plugins, Func<WorkflowRuntime, string, Task> test)
    {
        // The scheme code is taken from the Process Name attribute, so each scheme is saved and
        // instantiated under its own name; the attribute must be present.
        var code = XElement.Parse(scheme).Attribute("Name")!.Value;
        var provider = _fixture.CreateProvider();
        await provider.SaveSchemeAsync(code, false, null, scheme, null, null);
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));
        // Every plugin given is registered before the runtime is started.
        foreach (var plugin in plugins)
            runtime.WithPlugin(plugin);
        await runtime.StartAsync();
        try { await test(runtime, code); }
        finally { await runtime.ShutdownAsync(-1); }
    }

    /// <summary>
    /// Wraps one action call as the activity's only action. The parameter sits in CDATA so JSON
    /// with quotes and braces reaches the plugin as written.
    /// </summary>
    private static string Act(string name, string parameter) =>
        $"<Implementation><ActionRef Order=\"1\" NameRef=\"{name}\"><ActionParameter><![CDATA[{parameter}]]></ActionParameter></ActionRef></Implementation>";

    /// <summary>
    /// Builds a condition that calls a plugin condition by name; an empty parameter gives an empty
    /// CDATA section.
    /// </summary>
    private static string If(string name, string parameter = "") =>
        $"<Condition Type=\"Action\" NameRef=\"{name}\"><ActionParameter><![CDATA[{parameter}]]></ActionParameter></Condition>";

    /// <summary>
    /// Builds an auto-triggered Direct transition with the given condition markup, named by joining
    /// both activity names, for example StartHigh.
    /// </summary>
    private static string Auto(string from, string to, string condition) =>
        $"<Transition Name=\"{from}{to}\" From=\"{from}\" To=\"{to}\" Classifier=\"Direct\"><Triggers><Trigger Type=\"Auto\" /></Triggers><Conditions>{condition}</Conditions></Transition>";

    /// <summary>
    /// Builds a command-triggered Direct transition named after its command, allowed only to the
    /// given actor, with an Always condition.
    /// </summary>
    private static string OnCommand(string command, string from, string to, string actor) =>
        $"<Transition Name=\"{command}\" From=\"{from}\" To=\"{to}\" Classifier=\"Direct\"><Restrictions><Restriction Type=\"Allow\" NameRef=\"{actor}\" /></Restrictions>"
        + $"<Triggers><Trigger Type=\"Command\" NameRef=\"{command}\" /></Triggers><Conditions>{Always}</Conditions></Transition>";

    /// <summary>
    /// The branch with Otherwise is the one taken when no other auto transition's condition holds,
    /// as the Low and Done branches below show.
    /// </summary>
    private const string Always = "<Condition Type=\"Always\" />", Otherwise = "<Condition Type=\"Otherwise\" />";

    [Fact]
    public async Task SetParameterThenCheckParameterTakesTheMatchingBranch()
    {
        // Level is set to twice the temporary Input and then compared with 10 to choose High or
        // Low.
        var scheme = $"""
            <Process Name="Branch">
              <Parameters><Parameter Name="Input" Type="Int32" Purpose="Temporary" /><Parameter Name="Level" Type="Int32" Purpose="Persistence" /></Parameters>
              <Activities>
                <Activity Name="Start" State="Start" IsInitial="true" IsForSetState="true">{Act("SetParameter", "{\"ParameterName\":\"Level\",\"Value\":\"@Input * 2\"}")}</Activity>
                <Activity Name="High" State="High" IsFinal="true" />
                <Activity Name="Low" State="Low" IsFinal="true" />
              </Activities>
              <Transitions>
                {Auto("Start", "High", If("CheckParameter", "{\"ParameterName\":\"Level\",\"CompareType\":\"Greater\",\"Value\":\"10\"}"))}
                {Auto("Start", "Low", Otherwise)}
              </Transitions>
            </Process>
            """;
        await RunAsync(scheme, new IWorkflowPlugin[] { new BasicPlugin() }, async (runtime, code) =>
        {
            // Input 6 gives Level 12, which is greater than 10, so the process goes to High. Input
            // 5 gives exactly 10, which Greater rejects, so the Otherwise branch leads to Low.
            foreach (var (input, activity, level) in new[] { (6, "High", 12), (5, "Low", 10) })
            {
                var processId = Guid.NewGuid();
                // Input is passed at creation; Level, a Persistence parameter, is read back from
                // the stored instance.
                await runtime.CreateInstanceAsync(new CreateInstanceParams(code, processId) { InitialProcessParameters = new() { ["Input"] = input } });
                Assert.Equal(activity, await runtime.GetCurrentActivityNameAsync(processId));
                Assert.Equal(level, (await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId)).GetParameter<int>("Level"));
            }
        });
    }

    [Fact]
    public async Task ForLoopRunsTheBodyTheGivenNumberOfTimes()
    {
        // The loop counts an Int counter from 0 towards 3 in steps of 1, keeping its state and
        // counter in the named parameters.
        const string loop = "{\"LoopName\":\"L\",\"LoopStateParameterName\":\"LState\",\"LoopCounterValueParameterName\":\"LCounter\","
            + "\"CounterType\":\"Int\",\"StartValue\":\"0\",\"Step\":\"1\",\"EndValue\":\"3\",\"StepType\":\"Increment\"}";
        // Next starts or advances the loop and routes to Body while the loop is not completed.
        // Body adds one to Runs and returns to Next, and once the loop completes the Otherwise
        // branch leads to Done.
        var scheme = $"""
            <Process Name="Loop">
              <Parameters><Parameter Name="Runs" Type="Int32" Purpose="Persistence" InitialValue="0" /></Parameters>
              <Activities>
                <Activity Name="Start" State="Start" IsInitial="true" IsForSetState="true" />
                <Activity Name="Next">{Act("StartLoopFor", loop)}</Activity>
                <Activity Name="Body">{Act("SetParameter", "{\"ParameterName\":\"Runs\",\"Value\":\"@Runs + 1\"}")}</Activity>
                <Activity Name="Done" State="Done" IsFinal="true" />
              </Activities>
              <Transitions>
                {Auto("Start", "Next", Always)}
                {Auto("Next", "Body", If("LoopIsNotCompletedAndBroken", "{\"LoopName\":\"L\"}"))}
                {Auto("Next", "Done", Otherwise)}
                {Auto("Body", "Next", Always)}
              </Transitions>
            </Process>
            """;
        await RunAsync(scheme, new IWorkflowPlugin[] { new BasicPlugin(), new LoopPlugin() }, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            // The whole loop runs while the instance is created, so it is already in Done.
            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
            // Three runs of the body for start 0 and end 3 show that the end value itself produces
            // no run.
            Assert.Equal(3, (await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId)).GetParameter<int>("Runs"));
        });
    }

    [Fact]
    public async Task ApprovalPluginWritesHistoryInboxAndOutboxOnTransitionsAndGetInboxReadsThem()
    {
        // The manager may approve the draft with a Comment input. On reaching Approved, the
        // GetInbox action stores the manager identity's inbox in BossInbox.
        var scheme = $"""
            <Process Name="Approval">
              <Actors><Actor Name="Manager" Rule="CheckRole" Value="Manager" /></Actors>
              <Parameters><Parameter Name="Comment" Type="String" Purpose="Temporary" /></Parameters>
              <Commands><Command Name="Approve"><InputParameters><ParameterRef Name="Comment" NameRef="Comment" /></InputParameters></Command></Commands>
              <Activities>
                <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" />
                <Activity Name="Approved" State="Approved" IsFinal="true">{Act("GetInbox", "{\"ParameterName\":\"BossInbox\",\"GetParameterType\":\"IdentityId\",\"GetParameterValue\":\"boss\"}")}</Activity>
              </Activities>
              <Transitions>{OnCommand("Approve", "Draft", "Approved", "Manager")}</Transitions>
            </Process>
            """;
        // Manager resolves to one identity, and every other role to none.
        var basic = new BasicPlugin { UsersInRoleAsync = (role, _) => Task.FromResult<IEnumerable<string>>(role == "Manager" ? new[] { "boss" } : Array.Empty<string>()) };
        await RunAsync(scheme, new IWorkflowPlugin[] { basic, new ApprovalPlugin() }, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            // Right after creation the plugin has written a planned history record for the pending
            // Approve. It runs from Draft to Approved, is allowed to the manager, and has no
            // transition time yet.
            var planned = Assert.Single(await runtime.PersistenceProvider.GetApprovalHistoryByProcessIdAsync(processId));
            Assert.Equal(("Draft", "Approved", "Approve", "boss", (DateTime?)null),
                (planned.InitialState, planned.DestinationState, planned.TriggerName, Assert.Single(planned.AllowedTo), planned.TransitionTime));
            // The same pending command appears as one inbox item for the manager identity.
            var inbox = Assert.Single(await runtime.PersistenceProvider.GetInboxByProcessIdAsync(processId));
            Assert.Equal(("boss", "Approve"), (inbox.IdentityId, Assert.Single(inbox.AvailableCommands).Name));
            // Pre-execution from the initial activity returns the route Draft, Approved without
            // moving the process, which stays in Draft.
            Assert.Equal(new[] { "Draft", "Approved" }, (await runtime.PreExecuteFromInitialActivityAsync(processId)).Select(a => a.Activity));
            Assert.Equal("Draft", await runtime.GetCurrentActivityNameAsync(processId));
            var command = Assert.Single(await runtime.GetAvailableCommandsAsync(processId, "boss"));
            // The comment is set on the command as its input parameter before execution, and the
            // history record below carries it.
            command.SetParameter("Comment", "fine", true);
            await runtime.ExecuteCommandAsync(command, "boss");
            // There is still one history record: executing the command completes the planned
            // record with the identity, comment and time instead of adding another.
            var done = Assert.Single(await runtime.PersistenceProvider.GetApprovalHistoryByProcessIdAsync(processId));
            Assert.Equal(("Draft", "Approved", "Approve", "boss", "fine"),
                (done.InitialState, done.DestinationState, done.TriggerName, done.IdentityId, done.Commentary));
            Assert.NotNull(done.TransitionTime);
            // The process's inbox is emptied once the command has run.
            Assert.Empty(await runtime.PersistenceProvider.GetInboxByProcessIdAsync(processId));
            // The outbox is read by identity and can hold other processes, so the record for this
            // process is picked out. It shows Approve as the last approval and one approval in
            // all.
            var sent = Assert.Single(await runtime.PersistenceProvider.GetOutboxByIdentityIdAsync("boss"), o => o.ProcessId == processId);
            Assert.Equal(("Approve", 1), (sent.LastApproval, sent.ApprovalCount));
            var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId);
            // BossInbox holds the inbox as GetInbox read it while Approved ran, and that still
            // contained this process's Approve item.
            var read = Assert.Single(instance.GetParameter<List<InboxItem>>("BossInbox"));
            Assert.Equal((processId, "boss", "Approve"), (read.ProcessId, read.IdentityId, Assert.Single(read.AvailableCommands).Name));
        });
    }

    [Fact]
    public async Task FilledApproversApproveInTurnUntilIsApproveCompleteMovesOn()
    {
        // FillApproversUsers turns the comma-separated list into the approvers behind the Approver
        // actor. Approve loops Review back to itself, and the auto transition leaves for Approved
        // only when IsApproveComplete holds.
        var scheme = $"""
            <Process Name="Approvers">
              <Actors><Actor Name="Approver" Rule="Approver" /></Actors>
              <Commands><Command Name="Approve" /></Commands>
              <Activities>
                <Activity Name="Review" State="Review" IsInitial="true" IsForSetState="true">{Act("FillApproversUsers", "{\"Users\":\"ann, bob\",\"Separator\":\",\"}")}</Activity>
                <Activity Name="Approved" State="Approved" IsFinal="true" IsForSetState="true" />
              </Activities>
              <Transitions>{OnCommand("Approve", "Review", "Review", "Approver")}{Auto("Review", "Approved", If("IsApproveComplete"))}</Transitions>
            </Process>
            """;
        await RunAsync(scheme, new IWorkflowPlugin[] { new BasicPlugin() }, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            // An identity outside the list has no command.
            Assert.Empty(await runtime.GetAvailableCommandsAsync(processId, "eve"));
            await runtime.ExecuteCommandAsync(Assert.Single(await runtime.GetAvailableCommandsAsync(processId, "ann")), "ann");
            Assert.Equal("Review", await runtime.GetCurrentActivityNameAsync(processId));
            // After approving once, the first approver gets no further command, and one approval
            // of two is not enough to move on.
            Assert.Empty(await runtime.GetAvailableCommandsAsync(processId, "ann"));
            // The space after the comma in the list does not stop the second name from matching.
            await runtime.ExecuteCommandAsync(Assert.Single(await runtime.GetAvailableCommandsAsync(processId, "bob")), "bob");
            // With both approvals in, the auto transition takes the process to Approved.
            Assert.Equal("Approved", await runtime.GetCurrentActivityNameAsync(processId));
        });
    }

    [Fact]
    public async Task HttpRequestPostsToTheUrlAndStoresTheResponseInAParameter()
    {
        // Binding port 0 makes the system pick a free loopback port, which is read and then
        // released for the HTTP listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        // Serves exactly one request: it records the method, path and JSON body, then answers with
        // a JSON object of two fields.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            var received = (context.Request.HttpMethod, context.Request.Url!.AbsolutePath, JObject.Parse(await reader.ReadToEndAsync()));
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("{\"status\":\"ok\",\"amount\":42}"));
            context.Response.Close();
            return received;
        });

        // The plugin is asked to POST the Parameters object as JSON and store the response in the
        // Persistence parameter Reply.
        var request = $"{{\"Url\":\"http://127.0.0.1:{port}/hook\",\"Post\":\"true\",\"ContentType\":\"Json\",\"Parameters\":{{\"x\":1}},"
            + "\"StoreResponse\":\"true\",\"ParameterName\":\"Reply\",\"ParameterPurpose\":\"Persistence\"}";
        var scheme = $"""
            <Process Name="Http">
              <Activities>
                <Activity Name="Call" State="Call" IsInitial="true" IsForSetState="true">{Act("HTTPRequest", request)}</Activity>
                <Activity Name="Done" State="Done" IsFinal="true" />
              </Activities>
              <Transitions>{Auto("Call", "Done", Always)}</Transitions>
            </Process>
            """;
        await RunAsync(scheme, new IWorkflowPlugin[] { new BasicPlugin() }, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            // Waits at most 10 seconds for the request; WaitAsync throws TimeoutException if none
            // arrives.
            var (method, path, body) = await served.WaitAsync(TimeSpan.FromSeconds(10));
            // Besides the configured x, the body carries the process id and the scheme code added
            // by the plugin.
            Assert.Equal(("POST", "/hook", 1, processId.ToString(), code),
                (method, path, (int)body["x"]!, (string)body["processId"]!, (string)body["scheme"]!));
            var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId);
            // The JSON response is stored field by field under dotted names, Reply.status and
            // Reply.amount, and amount can be read as an int.
            Assert.Equal(("Done", "ok", 42), (instance.CurrentActivityName, instance.GetParameter<string>("Reply.status"), instance.GetParameter<int>("Reply.amount")));
        });
    }

    [Fact]
    public async Task SendEmailDeliversTheMessageWithTheSchemeAddressSubjectAndSubstitutedBody()
    {
        // A free port is found the same way as in the HTTP test and then given to the in-process
        // SMTP server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = SimpleSmtpServer.Start(port);
        // The body refers to the Customer parameter as @Customer, which the plugin replaces with
        // the parameter's value.
        var mail = $"{{\"MailServer\":\"127.0.0.1\",\"MailServerPort\":\"{port}\",\"MailServerFrom\":\"flow@example.com\",\"MailServerSsl\":\"false\","
            + "\"To\":\"boss@example.com\",\"Subject\":\"Order ready\",\"Body\":\"Dear @Customer, your order is ready.\"}";
        var scheme = $"""
            <Process Name="Mail">
              <Parameters><Parameter Name="Customer" Type="String" Purpose="Persistence" /></Parameters>
              <Activities>
                <Activity Name="Send" State="Send" IsInitial="true" IsForSetState="true">{Act("SendEmail", mail)}</Activity>
                <Activity Name="Done" State="Done" IsFinal="true" />
              </Activities>
              <Transitions>{Auto("Send", "Done", Always)}</Transitions>
            </Process>
            """;
        await RunAsync(scheme, new IWorkflowPlugin[] { new BasicPlugin() }, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(new CreateInstanceParams(code, processId) { InitialProcessParameters = new() { ["Customer"] = "Ann" } });
            // Polls every 100 ms for up to 10 seconds until the server has a message; if none
            // arrives, Assert.Single below fails.
            for (var waited = 0; server.ReceivedEmailCount == 0 && waited < 10_000; waited += 100)
                await Task.Delay(100);
            var message = Assert.Single(server.ReceivedEmail);
            // The body is trimmed before comparing, so surrounding whitespace in the received body
            // data does not affect the match.
            Assert.Equal(("boss@example.com", "flow@example.com", "Order ready", "Dear Ann, your order is ready."),
                (Assert.Single(message.ToAddresses).Address, message.FromAddress.Address, message.Headers["Subject"], message.MessageParts[0].BodyData.Trim()));
            // The mail action runs in Send, and the Always auto transition then moves the process
            // on to Done.
            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
        });
    }
}
