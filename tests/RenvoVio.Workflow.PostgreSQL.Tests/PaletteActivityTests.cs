/*
 * Starts a runtime with BasicPlugin and asks the designer API for its palette of custom
 * activities, then picks the SetParameter entry and checks its form fields. It then parses a
 * scheme whose activity carries that custom type and its filled form as annotations, saves it
 * through the designer API's save operation, creates an instance and checks that the auto
 * transition reached Set and stored 42 in Level. The runtime is shut down in finally even when an
 * assertion fails.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// A plugin's action offered in the designer's palette, placed in a scheme the designer saves and
/// run by the runtime on PostgreSQL.
/// </summary>
public class PaletteActivityTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;
    public PaletteActivityTests(PostgresFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task ActivityTakenFromThePaletteRunsItsActionInASavedScheme()
    {
        var provider = _fixture.CreateProvider();
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider))
            .WithPlugin(new BasicPlugin());
        await runtime.StartAsync();
        try
        {
            // With catchExceptions the call returns the response text and a failure flag; the
            // response is passed as the assertion message so a failure shows it.
            var (palette, failed) = await runtime.DesignerAPIAsync(new NameValueCollection { ["operation"] = "getcustomactivities" }, catchExceptions: true);
            Assert.False(failed, palette);
            // Single fails if the palette has no SetParameter entry or more than one.
            var setParameter = JArray.Parse(palette).Single(a => (string)a["Type"] == "SetParameter");
            var fields = setParameter["Parameters"].Select(p => (string)p["Name"]).ToList();
            // The form opens with Name and State before the action's own fields, ParameterName and
            // Value.
            Assert.Equal(new[] { "Name", "State" }, fields.Take(2));
            Assert.Contains("ParameterName", fields);
            Assert.Contains("Value", fields);

            // The designer keeps the activity's custom type and its filled form in annotations.
            var scheme = runtime.Builder.Parse($"""
                <Process Name="Palette">
                  <Parameters><Parameter Name="Level" Type="Int32" Purpose="Persistence" /></Parameters>
                  <Activities>
                    <Activity Name="Start" State="Start" IsInitial="true" IsForSetState="true" />
                    <Activity Name="Set" State="Set" IsFinal="true" IsForSetState="true">
                      <Annotations><Annotation Name="__customtype">{setParameter["Type"]}</Annotation><Annotation Name="ParameterName">Level</Annotation><Annotation Name="Value">40 + 2</Annotation></Annotations>
                    </Activity>
                  </Activities>
                  <Transitions>
                    <Transition Name="StartSet" From="Start" To="Set" Classifier="Direct"><Triggers><Trigger Type="Auto" /></Triggers><Conditions><Condition Type="Always" /></Conditions></Transition>
                  </Transitions>
                </Process>
                """);
            // The parsed scheme is sent as JSON in the data field, the way the designer posts a
            // save.
            var (saved, saveFailed) = await runtime.DesignerAPIAsync(new NameValueCollection
                { ["operation"] = "save", ["schemecode"] = "Palette", ["data"] = JsonConvert.SerializeObject(scheme) }, catchExceptions: true);
            Assert.False(saveFailed, saved);
            // The API may answer without failing and still report IsSuccess false, so both are
            // checked.
            Assert.True(JObject.Parse(saved).Value<bool>("IsSuccess"), saved);

            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(new CreateInstanceParams("Palette", processId));
            Assert.Equal("Set", await runtime.GetCurrentActivityNameAsync(processId));
            // The form's Value "40 + 2" ends up as the Int32 42 in Level, which shows that the
            // palette action ran when Set was entered.
            Assert.Equal(42, (await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId)).GetParameter<int>("Level"));
        }
        finally
        {
            await runtime.ShutdownAsync(-1);
        }
    }
}
