/*
 * Serializes a small scheme both to XML and with Newtonsoft.Json and checks that its enum values
 * appear under their names.
 */
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

public class SchemeModelTests
{
    [Fact]
    public void SchemeEnumsAreWrittenUnderTheirOwnNames()
    {
        var builder = ProcessDefinitionBuilder.Create("Names");
        builder.CreateActivity("Start").Initial();
        builder.CreateParameter("Amount", typeof(int), ParameterPurpose.Persistence);
        builder.CreateParameter("Note", typeof(string));

        var xml = builder.ProcessDefinition.Serialize();
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(builder.ProcessDefinition);

        // Start is declared without State, and it is written as an Ordinary activity.
        Assert.Contains("\"ActivityType\":\"Ordinary\"", json);
        // Note is created without a purpose, so its default is what the XML shows as Temporary.
        Assert.Contains("Purpose=\"Temporary\"", xml);
        Assert.DoesNotContain("Volatile", xml + json);
    }
}
