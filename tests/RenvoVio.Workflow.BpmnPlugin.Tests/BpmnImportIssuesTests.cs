/*
 * Feeds small BPMN documents, built in memory, into a fresh converter. The tests check that each
 * problem is added to the converted process's Issues while the rest of the process is still built.
 */
using System.IO;
using System.Linq;
using RenvoVio.Workflow.BpmnPlugin.Import;
using Xunit;

namespace RenvoVio.Workflow.BpmnPlugin.Tests;

/// <summary>
/// Documents the converter takes with a logged issue rather than failing the whole import.
/// </summary>
public class BpmnImportIssuesTests
{
    /// <summary>
    /// Wraps the given elements in a definitions root with the BPMN model namespace, an xsi prefix
    /// for typed timer expressions, an Order message and one process named Reminder; Assert.Single
    /// requires exactly one converted process.
    /// </summary>
    private static ConvertedProcess Convert(string elements) =>
        Assert.Single(BpmnConverterBuilder.Create().Build().ConvertBpmnDocument(new StringReader(
            "<definitions xmlns=\"http://www.omg.org/spec/BPMN/20100524/MODEL\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" id=\"D\" targetNamespace=\"urn:test\">"
            + "<message id=\"Order\" name=\"Order\" /><process id=\"P\" name=\"Reminder\">" + elements + "</process></definitions>")));

    [Fact]
    public void ATimerWithADurationThatIsNotAnXmlDurationIsIgnoredAndReported()
    {
        var converted = Convert("""
            <startEvent id="Start" />
            <intermediateCatchEvent id="Wait"><timerEventDefinition id="T"><timeDuration xsi:type="tFormalExpression">5 minutes</timeDuration></timerEventDefinition></intermediateCatchEvent>
            <endEvent id="End" />
            <sequenceFlow id="F1" sourceRef="Start" targetRef="Wait" />
            <sequenceFlow id="F2" sourceRef="Wait" targetRef="End" />
            """);

        // The value 5 minutes is not an XML Schema duration, so no timer is kept, yet the Wait
        // activity is still created between Start and End.
        Assert.Contains(converted.Issues, i => i.Contains("Timer value '5 minutes' is not valid"));
        Assert.Empty(converted.ProcessDefinition.Timers);
        Assert.Equal(new[] { "Start", "Wait", "End" }, converted.ProcessDefinition.Activities.Select(a => a.Name));
    }

    [Fact]
    public void AMessageStartBeforeAPlainStartLeavesThePlainOneAsTheStart()
    {
        var converted = Convert("""
            <startEvent id="OnOrder"><messageEventDefinition id="M" messageRef="Order" /></startEvent>
            <startEvent id="Start" />
            <task id="Work" />
            <endEvent id="End" />
            <sequenceFlow id="F1" sourceRef="Start" targetRef="Work" />
            <sequenceFlow id="F2" sourceRef="Work" targetRef="End" />
            """);

        // The message start event comes first in the document, yet the plain start event becomes
        // the initial activity.
        Assert.Equal("Start", converted.ProcessDefinition.InitialActivity.Name);
    }
}
