/*
 * Covers two features. Scheme() builds a Start-to-Done scheme in which Start runs an action with
 * the parameter "stamped" and the Finish transition's condition is an action. Code actions can be
 * embedded in the scheme or left for the global ones to supply. The first test runs the scheme
 * with embedded code actions and a MemoryProcessLogger, once with LogEnabled and once without. The
 * other two tests use a PostgresFixture of their own, so the global parameters they save stay out
 * of the class's schema. They save code actions as global parameters, watch
 * GlobalCodeActionsCompiled at start and recompile after a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Logging.Events;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// The process log a runtime writes for schemes with LogEnabled, and the global code actions
/// saved as "CodeAction" global parameters, compiled at start and called from schemes.
/// </summary>
public class ProcessLogAndGlobalCodeActionsTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;
    public ProcessLogAndGlobalCodeActionsTests(PostgresFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Returns a runtime that is bound and has a builder but is not started, so a test can attach a
    /// logger or handlers first.
    /// </summary>
    private static WorkflowRuntime NewRuntime(PostgreSQLProvider provider) =>
        new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));

    /// <summary>
    /// Start --(condition)--> Done, Start running the action; the code actions are appended to the
    /// scheme (none: they must come from elsewhere).
    /// </summary>
    private static string Scheme(string code, string action, string condition, bool logEnabled = false, string codeActions = "") =>
        $"<Process Name=\"{code}\" LogEnabled=\"{logEnabled.ToString().ToLowerInvariant()}\">" +
        "<Parameters><Parameter Name=\"Stamp\" Type=\"String\" Purpose=\"Persistence\" /></Parameters><Activities>" +
        $"<Activity Name=\"Start\" State=\"Start\" IsInitial=\"true\" IsForSetState=\"true\"><Implementation><ActionRef Order=\"1\" NameRef=\"{action}\">" +
        "<ActionParameter>stamped</ActionParameter></ActionRef></Implementation></Activity>" +
        "<Activity Name=\"Done\" State=\"Done\" IsFinal=\"true\" IsForSetState=\"true\" /></Activities><Transitions>" +
        "<Transition Name=\"Finish\" From=\"Start\" To=\"Done\" Classifier=\"Direct\"><Triggers><Trigger Type=\"Auto\" /></Triggers>" +
        $"<Conditions><Condition Type=\"Action\" NameRef=\"{condition}\" /></Conditions></Transition></Transitions>" +
        $"<CodeActions>{codeActions}</CodeActions></Process>";

    /// <summary>
    /// Stores the action's parameter in Stamp, which gives "stamped" with the scheme built by
    /// Scheme().
    /// </summary>
    private const string StampCode = "processInstance.SetParameter(\"Stamp\", parameter, ParameterPurpose.Persistence);";

    /// <summary>
    /// The embedded pair: the Stamp action and the Ready condition, which always returns true.
    /// </summary>
    private static string LocalCodeActions =>
        $"<CodeAction Name=\"Stamp\" Type=\"Action\"><ActionCode><![CDATA[{StampCode}]]></ActionCode></CodeAction>" +
        "<CodeAction Name=\"Ready\" Type=\"Condition\"><ActionCode><![CDATA[return true;]]></ActionCode></CodeAction>";

    /// <summary>A global code action as the server saves it: its own model serialized under type "CodeAction".</summary>
    private static Task SaveGlobalAsync(PostgreSQLProvider provider, string name, string type, string code) =>
        provider.SaveGlobalParameterAsync("CodeAction", name,
            new { _id = name, Name = name, Type = type, IsAsync = false, IsGlobal = true, Usings = "", ActionCode = code });

    /// <summary>
    /// A random "S" + GUID code keeps every saved scheme distinct within a shared schema.
    /// </summary>
    private async Task<string> SaveSchemeAsync(PostgreSQLProvider provider, Func<string, string> scheme)
    {
        var code = "S" + Guid.NewGuid().ToString("N");
        await provider.SaveSchemeAsync(code, false, null, scheme(code), null, null);
        return code;
    }

    [Fact]
    public async Task RunningAnInstanceWritesItsProcessLogOnlyWhenTheSchemeEnablesIt()
    {
        // Each pass gets a fresh provider, scheme, runtime and logger, so the two cases share no
        // log.
        foreach (var enabled in new[] { true, false })
        {
            var provider = _fixture.CreateProvider();
            var code = await SaveSchemeAsync(provider, c => Scheme(c, "Stamp", "Ready", enabled, LocalCodeActions));
            var runtime = NewRuntime(provider);
            var log = new MemoryProcessLogger(100, 10);
            runtime.ProcessLogger = log;
            await runtime.StartAsync();
            try
            {
                var processId = Guid.NewGuid();
                await runtime.CreateInstanceAsync(code, processId);
                Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));

                var entries = (await log.ReadAllAsync(processId)).ToList();
                // continue still runs the finally block, so the runtime is shut down in the
                // disabled case too.
                if (!enabled)
                {
                    Assert.Empty(entries);
                    continue;
                }

                // Every entry must carry this process's id, the scheme code and the runtime's id.
                Assert.All(entries, e =>
                {
                    Assert.Equal(processId, e.ProcessId);
                    Assert.Equal(code, (string)e.Properties["SchemeCode"]);
                    Assert.Equal(runtime.Id, (string)e.Properties["RuntimeId"]);
                });
                var events = entries.Select(e => (string)e.Properties["EventType"]).ToList();
                foreach (var expected in new[]
                         {
                             ActivityExecutionEventType.StartExecution, ActivityExecutionEventType.EndExecution,
                             ActivityExecutionEventType.CallAction, ActivityExecutionEventType.CallActionCondition,
                             ActivityExecutionEventType.SetState
                         })
                    Assert.Contains(expected.ToString(), events);
                // The Stamp call must be logged against the Start activity, with the action's name
                // in backticks in the message.
                Assert.Contains(entries, e => (string)e.Properties["EventType"] == nameof(ActivityExecutionEventType.CallAction)
                                              && e.Message.Contains("`Stamp`") && (string)e.Properties["ActivityName"] == "Start");
            }
            finally
            {
                await runtime.ShutdownAsync(-1);
            }
        }
    }

    [Fact]
    public async Task GlobalCodeActionsSavedAsParametersAreCompiledAtStartAndCalledFromASchemeThatLacksThem()
    {
        // A new fixture creates its own schema and drops it when this test ends.
        using var own = new PostgresFixture();
        var provider = own.CreateProvider();
        await SaveGlobalAsync(provider, "GlobalStamp", "Action", StampCode);
        // The condition holds for any parameter except "never", so "stamped" lets Finish run.
        await SaveGlobalAsync(provider, "GlobalReady", "Condition", "return parameter != \"never\";");
        var code = await SaveSchemeAsync(provider, c => Scheme(c, "GlobalStamp", "GlobalReady"));

        var runtime = NewRuntime(provider);
        var compiled = new List<Dictionary<string, string>>();
        // The handler is attached before StartAsync so it sees the compilation that runs at start.
        runtime.GlobalCodeActionsCompiled += (_, args) => compiled.Add(args.Errors);
        await runtime.StartAsync();
        try
        {
            // Start raised exactly one compilation, and it had no errors.
            Assert.Empty(Assert.Single(compiled));

            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
            Assert.Equal("stamped", (await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId)).GetParameter<string>("Stamp"));

            // A changed code action is put in force by the next compilation.
            await SaveGlobalAsync(provider, "GlobalStamp", "Action", "processInstance.SetParameter(\"Stamp\", parameter + \"2\", ParameterPurpose.Persistence);");
            // After the recompile, a new instance gets "stamped" + "2" = "stamped2".
            await runtime.CompileGlobalCodeActionsAsync();
            var second = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, second);
            Assert.Equal("stamped2", (await runtime.GetProcessInstanceAndFillProcessParametersAsync(second)).GetParameter<string>("Stamp"));
        }
        finally
        {
            await runtime.ShutdownAsync(-1);
        }
    }

    [Fact]
    public async Task BrokenGlobalCodeActionFailsTheStartUnlessIgnoredThenOnlyTheOthersAreInForce()
    {
        using var own = new PostgresFixture();
        var provider = own.CreateProvider();
        await SaveGlobalAsync(provider, "GlobalStamp", "Action", StampCode);
        await SaveGlobalAsync(provider, "GlobalReady", "Condition", "return true;");
        await SaveGlobalAsync(provider, "Broken", "Action", "this does not compile");
        var code = await SaveSchemeAsync(provider, c => Scheme(c, "GlobalStamp", "GlobalReady"));

        var refused = NewRuntime(provider);
        var reported = new List<Dictionary<string, string>>();
        refused.GlobalCodeActionsCompiled += (_, args) => reported.Add(args.Errors);
        // A code action that does not compile makes StartAsync throw with only Broken in the
        // errors. The event is still raised once, and the runtime is left not running.
        var error = await Assert.ThrowsAsync<CodeActionsCompilationException>(() => refused.StartAsync());
        Assert.Equal(new[] { "Broken" }, error.Errors.Keys);
        Assert.Equal(new[] { "Broken" }, Assert.Single(reported).Keys);
        Assert.False(refused.IsRunning);

        var runtime = NewRuntime(provider);
        // The same list is reused for the second runtime, so it is emptied first.
        reported.Clear();
        runtime.GlobalCodeActionsCompiled += (_, args) => reported.Add(args.Errors);
        await runtime.StartAsync(ignoreNotCompiledGlobalActions: true);
        try
        {
            // The error for Broken is still reported, but the start goes ahead and GlobalStamp and
            // GlobalReady run.
            Assert.Equal(new[] { "Broken" }, Assert.Single(reported).Keys);
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
            Assert.Equal("stamped", (await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId)).GetParameter<string>("Stamp"));

            // A broken change keeps the compiled code actions in force.
            await SaveGlobalAsync(provider, "GlobalStamp", "Action", "not C# either");
            // The failed recompile throws and names GlobalStamp. The next instance still gets
            // "stamped" from the version compiled earlier.
            var failed = await Assert.ThrowsAsync<CodeActionsCompilationException>(() => runtime.CompileGlobalCodeActionsAsync());
            Assert.Contains("GlobalStamp", failed.Errors.Keys);
            var second = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, second);
            Assert.Equal("stamped", (await runtime.GetProcessInstanceAndFillProcessParametersAsync(second)).GetParameter<string>("Stamp"));
        }
        finally
        {
            await runtime.ShutdownAsync(-1);
        }
    }
}
