/*
 * Extension helpers that classify BPMN elements: whether a catch event carries message or timer
 * definitions, readable labels for gateways, event definitions, events and tasks, and whether a
 * node follows an event-based gateway. Each label switch matches concrete subtypes and falls back
 * to a generic label, and lowerCase lowercases the whole label.
 */
using System.Linq;
using RenvoVio.Workflow.BpmnPlugin.Model;

namespace RenvoVio.Workflow.BpmnPlugin.Import;

public static class BpmnElementsExtensions
{
    public static bool IsMessageCatchEvent(this TCatchEvent catchEvent)
    {
        // True when any definition is a message one, so an event that holds both a message and a
        // timer definition passes both this check and the timer check.
        return catchEvent.EventDefinition.Any(ed => ed is TMessageEventDefinition);
    }
        
    public static bool IsTimerCatchEvent(this TCatchEvent catchEvent)
    {
        return catchEvent.EventDefinition.Any(ed => ed is TTimerEventDefinition);
    }
    public static string GetReadableName(this TGateway gateway, bool lowerCase = false)
    {
        // Subtypes not listed here, including a plain gateway, get the label "Gateway".
        string result = gateway switch
        {
            TExclusiveGateway _ => "Exclusive gateway",
            TParallelGateway _ => "Parallel gateway",
            TEventBasedGateway _ => "Event-based gateway",
            TInclusiveGateway _ => "Inclusive gateway",
            TComplexGateway _ => "Complex gateway",
            _ => "Gateway"
        };

        // For example, "Exclusive gateway" becomes "exclusive gateway"; ToLower uses the current
        // culture.
        return lowerCase ? result.ToLower() : result;
    }
        
    public static string GetReadableName(this TEventDefinition eventDefinition, bool lowerCase = false)
    {
        string result = eventDefinition switch
        {
            TMessageEventDefinition _ => "Message event definition",
            TTimerEventDefinition _ => "Timer event definition",
            TCancelEventDefinition _ => "Cancel event definition",
            TCompensateEventDefinition _ => "Compensate event definition",
            TConditionalEventDefinition _ => "Conditional event definition",
            TErrorEventDefinition _ => "Error event definition",
            TEscalationEventDefinition _ => "Escalation event definition",
            TLinkEventDefinition _ => "Link event definition",
            TSignalEventDefinition _ => "Signal event definition",
            TTerminateEventDefinition _ => "Terminate event definition",
            _ => "Event"
        };

        return lowerCase ? result.ToLower() : result;
    }
        
    public static string GetReadableName(this TEvent catchEvent, bool lowerCase = false)
    {
        // Any event subtype not matched below is labelled "Catch event".
        string result = catchEvent switch
        {
            TStartEvent _ => "Start event",
            TIntermediateCatchEvent _ => "Intermediate catch event",
            TIntermediateThrowEvent _ => "Intermediate throw event",
            TEndEvent _ => "End event",
            TBoundaryEvent _ => "Boundary event",
            TImplicitThrowEvent _ => "Implicit throw event",
            _ => "Catch event"
        };

        return lowerCase ? result.ToLower() : result;
    }
        
    public static string GetReadableName(this TTask task, bool lowerCase = false)
    {
        string result = task switch
        {
            TServiceTask _ => "Service task",
            TReceiveTask _ => "Receive task",
            TUserTask _ => "User task",
            TBusinessRuleTask _ => "Business rule task",
            TManualTask _ => "Manual task",
            TScriptTask _ => "Script task",
            TSendTask _ => "Send task",
            _ => "Task"
        };

        return lowerCase ? result.ToLower() : result;
    }
        
    public static bool IsPartOfEventBasedGateway(this TFlowNode flowNode, BpmnConverterContext context)
    {
        // Each incoming reference's Name is used as the id of a sequence flow.
        foreach (var incomingFlowId in flowNode.Incoming.Select(inc => inc.Name))
        {
            // Single throws unless exactly one sequence flow in the context has this id, so every
            // incoming flow must be present once.
            var flowElement = context.FlowElements.OfType<TSequenceFlow>().Single(sf => sf.Id == incomingFlowId);
            // The flow's source is looked up among all flow elements, and Single throws if it is
            // missing or duplicated; the first incoming flow coming from an event-based gateway
            // returns true at once.
            if (context.FlowElements.Single(e => e.Id == flowElement.SourceRef) is TEventBasedGateway)
                return true;
        }

        // Also reached for a node with no incoming flows.
        return false;
    }
}
