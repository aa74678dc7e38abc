/*
 * Each test starts a WorkflowRuntime with the PostgreSQL provider, an XML workflow builder and the
 * BpmnPlugin. It uploads a .bpmn file from the test output folder through DesignerAPIAsync with
 * the plugin's upload operation and reads the action's ResultLog. Scheme checks read the stored
 * scheme back through the builder. Run checks create instances and poll for the branch, timer and
 * status changes that happen in the background. The last test calls the converter directly to
 * check how schemes are named.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.BpmnPlugin.Import;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.Workflow.BpmnPlugin.Tests;

/// <summary>
/// A BPMN document uploaded through the plugin's designer action on a runtime over PostgreSQL; each
/// test has a schema of its own, as the licence stores one scheme code in each.
/// </summary>
public class BpmnPluginTests
{
    /// <summary>
    /// Every call creates a new fixture, so each test writes into its own schema; the finally block
    /// shuts the runtime down even when the test fails, before the fixture is disposed.
    /// </summary>
    private static async Task RunAsync(Func<WorkflowRuntime, Task> test)
    {
        using var fixture = new PostgresFixture();
        var provider = fixture.CreateProvider();
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));
        runtime.WithPlugin(new BpmnPlugin(null));
        await runtime.StartAsync();
        try { await test(runtime); }
        finally { await runtime.ShutdownAsync(-1); }
    }

    /// <summary>Uploads the document through the designer API and returns the action's log.</summary>
    private static async Task<string> UploadAsync(WorkflowRuntime runtime, string mainSchemeCode, bool overwrite = false, string document = "Order.bpmn")
    {
        // The document is read from the test output folder, so the .bpmn files have to sit next to
        // the test assembly.
        await using var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, document));
        // When no overwrite is asked, overwriteExisting is left null rather than set to false.
        var form = new NameValueCollection { ["operation"] = BpmnPlugin.UploadBpmnActionName, ["mainSchemeCode"] = mainSchemeCode,
            ["overwriteExisting"] = overwrite ? "true" : null };
        // With catchExceptions the call returns a failure flag instead of throwing, and the
        // response text becomes the assertion message, so a failure shows the server's reply.
        var (response, failed) = await runtime.DesignerAPIAsync(form, file, catchExceptions: true);
        Assert.False(failed, response);
        // The response is parsed twice: the outer JSON carries the action's reply as a string
        // under response, and that string is JSON holding ResultLog.
        return (string)JObject.Parse((string)JObject.Parse(response)["response"])["ResultLog"];
    }

    [Fact]
    public async Task UploadedBpmnIsConvertedAndStoredAsAScheme()
    {
        await RunAsync(async runtime =>
        {
            var log = await UploadAsync(runtime, "OrderBpmn");
            Assert.Contains("Scheme OrderBpmn has been successfully saved.", log);

            var scheme = await runtime.Builder.GetProcessSchemeForDesignerAsync("OrderBpmn");
            // Eight activities are expected in this order; the check below takes only the distinct
            // non-null custom types, so activities without a custom type add nothing to that list.
            Assert.Equal(new[] { "Start", "Fork", "Pack", "Invoice", "WaitPayment", "Join", "WaitApproval", "Done" },
                scheme.Activities.Select(a => a.Name));
            Assert.Equal(new[] { "BpmnStartEvent", "BpmnParallelGateway", "BpmnMessageCatchEvent", "BpmnTerminateEvent" },
                scheme.Activities.Select(a => a.CustomType).Where(t => t != null).Distinct());
            Assert.Equal(new[] { "Approve", "Pay" }, scheme.Commands.Select(c => c.Name).OrderBy(n => n));
            Assert.Equal("Start", scheme.InitialActivity.Name);
            Assert.Equal("Done", scheme.Activities.Single(a => a.IsFinal).Name);
        });
    }

    [Fact]
    public async Task AnUploadAgainKeepsTheStoredSchemeUnlessOverwriteIsAsked()
    {
        await RunAsync(async runtime =>
        {
            await UploadAsync(runtime, "OrderTwice");
            // A second upload without overwrite keeps the stored scheme and only logs that it
            // exists; the third, with overwrite, saves it again.
            Assert.Contains("Scheme OrderTwice already exists and will not be overwritten.", await UploadAsync(runtime, "OrderTwice"));
            Assert.Contains("Scheme OrderTwice has been successfully saved.", await UploadAsync(runtime, "OrderTwice", overwrite: true));
        });
    }

    /// <summary>Polls the condition for up to 5 seconds: branches merge into the process on threads of their own.</summary>
    private static async Task<bool> WaitUntilAsync(Func<Task<bool>> condition)
    {
        // Fifty tries 100 ms apart give the limit of about 5 seconds; false means the condition
        // never held, and the caller's Assert.True then fails.
        for (var i = 0; i < 50; i++)
        {
            if (await condition())
                return true;
            await Task.Delay(100);
        }
        return false;
    }

    [Fact]
    public async Task ImportedProcessJoinsItsParallelBranchesWaitsForTheMessageAndTerminates()
    {
        await RunAsync(async runtime =>
        {
            await UploadAsync(runtime, "OrderRun");
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync("OrderRun", processId);

            // The packing branch has merged back while the payment branch waits for its message:
            // the join does not let the process on yet.
            Assert.True(await WaitUntilAsync(async () => (await runtime.GetProcessInstancesTreeAsync(processId)).Children.Count() == 1
                && await runtime.GetProcessStatusAsync(processId) == ProcessStatus.Idled));
            // The root stays at Fork, where it split, until the join lets it on.
            Assert.Equal("Fork", await runtime.GetCurrentActivityNameAsync(processId));
            // Pay is asked for on the root process id, and exactly one command is expected there.
            var pay = Assert.Single(await runtime.GetAvailableCommandsAsync(processId, "anyone"));
            Assert.Equal("Pay", pay.CommandName);
            Assert.True((await runtime.ExecuteCommandAsync(pay, "anyone")).WasExecuted);

            // After Pay the join completes in the background, so the move to WaitApproval is
            // polled as well.
            Assert.True(await WaitUntilAsync(async () => await runtime.GetCurrentActivityNameAsync(processId) == "WaitApproval"));
            var approve = Assert.Single(await runtime.GetAvailableCommandsAsync(processId, "anyone"));
            Assert.Equal("Approve", approve.CommandName);
            Assert.True((await runtime.ExecuteCommandAsync(approve, "anyone")).WasExecuted);
            // Approve is followed at once by Finalized, checked without polling.
            Assert.Equal(ProcessStatus.Finalized, await runtime.GetProcessStatusAsync(processId));
        });
    }

    [Fact]
    public async Task ATimerCatchEventLetsTheProcessOnWhenItsDurationHasPassed()
    {
        await RunAsync(async runtime =>
        {
            Assert.Contains("Scheme ReminderRun has been successfully saved.", await UploadAsync(runtime, "ReminderRun", document: "Reminder.bpmn"));
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync("ReminderRun", processId);
            // Right after creation the instance sits at the timer catch event, Wait.
            Assert.Equal("Wait", await runtime.GetCurrentActivityNameAsync(processId));

            // The timer fires in the background, so the test polls until the process is Finalized
            // and then expects Reminded as the last activity.
            Assert.True(await WaitUntilAsync(async () => await runtime.GetProcessStatusAsync(processId) == ProcessStatus.Finalized));
            Assert.Equal("Reminded", await runtime.GetCurrentActivityNameAsync(processId));
        });
    }

    [Fact]
    public async Task ADocumentWithADtdIsRefusedAndNothingIsStored()
    {
        await RunAsync(async runtime =>
        {
            // Dtd.bpmn holds a DTD; the designer call itself does not fail, so the refusal shows
            // only in the log text, and the scheme lookup then throws SchemeNotFoundException.
            var log = await UploadAsync(runtime, "OrderDtd", document: "Dtd.bpmn");
            Assert.StartsWith("Import failed:", log);
            await Assert.ThrowsAsync<SchemeNotFoundException>(() => runtime.Builder.GetProcessSchemeForDesignerAsync("OrderDtd"));
        });
    }

    [Fact]
    public void ProcessesOfTheSameNameGetNumberedSchemeNames()
    {
        // Builds a one-process fragment whose element ids are prefixed with the process id, so the
        // three processes do not clash; name is inserted as raw attribute text and can be empty.
        static string Process(string id, string name) =>
            $"<process id=\"{id}\" {name}><startEvent id=\"{id}_s\" /><endEvent id=\"{id}_e\" /><sequenceFlow id=\"{id}_f\" sourceRef=\"{id}_s\" targetRef=\"{id}_e\" /></process>";
        var document = "<definitions xmlns=\"http://www.omg.org/spec/BPMN/20100524/MODEL\" id=\"D\" targetNamespace=\"urn:test\">"
            + Process("P1", "name=\"Review\"") + Process("P2", "name=\"Review\"") + Process("P3", "") + "</definitions>";

        var converted = BpmnConverterBuilder.Create().Build().ConvertBpmnDocument(new StringReader(document));

        // The two processes named Review become Review_1 and Review_2 in document order, and the
        // unnamed one takes its id, P3.
        Assert.Equal(new[] { "Review_1", "Review_2", "P3" }, converted.Select(c => c.ProcessDefinition.Name));
    }
}
