/*
 * Holds the shared state for converting one BPMN process: the definition builder being filled, a
 * snapshot of the process's flow elements, the whole source document and a growing list of issues.
 * Lookups scan linearly by id and return the first match or null.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core.Model.Builder;

namespace RenvoVio.Workflow.BpmnPlugin.Import;

public class BpmnConverterContext
{
    public BpmnConverterContext(IProcessDefinitionBuilder builder, IEnumerable<TFlowElement> flowElement, TDefinitions bpmnDocument)
    {
        Builder = builder;
        // ToImmutableList enumerates the sequence once, so later changes to the source collection
        // do not affect lookups.
        FlowElements = flowElement.ToImmutableList();
        BpmnDocument = bpmnDocument;
    }

    public IProcessDefinitionBuilder Builder { get; }

    public ImmutableList<string> Issues { get; private set; } = ImmutableList<string>.Empty;

    public ImmutableList<TFlowElement> FlowElements { get; }

    public TDefinitions BpmnDocument { get; }

    public TMessage? FindMessage(string? id)
    {
        if (id is null) return null;
        return BpmnDocument.RootElement.OfType<TMessage>().FirstOrDefault(m => m.Id == id);
    }

    public TFlowNode? GetFlowNode(string id)
    {
        return FlowElements.OfType<TFlowNode>().FirstOrDefault(n => n.Id == id);
    }

    public TSequenceFlow? GetSequenceFlow(string id)
    {
        return FlowElements.OfType<TSequenceFlow>().FirstOrDefault(n => n.Id == id);
    }

    public void LogIssue(string message)
    {
        // Each call swaps in a new immutable list, so a list read earlier keeps its old contents.
        Issues = Issues.Add(message);
    }
}
