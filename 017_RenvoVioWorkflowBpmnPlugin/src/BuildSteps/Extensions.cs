/*
 * Classifies activity definitions by comparing each one's CustomType string with the constants
 * declared on the BPMN element classes. Build steps can then test what kind of BPMN element an
 * activity is without repeating the type strings.
 */
using RenvoVio.Workflow.BpmnPlugin.Elements;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;

namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps;

internal static class Extensions
{
    public static bool IsMessageCatchEvent(this ActivityDefinition activity) 
        => activity.CustomType == MessageCatchEvent.CustomType;

    /// <summary>
    /// An activity counts as a parallel gateway when it is the explicit gateway type or one of four
    /// implicit types: service task, start, message catch and timer catch.
    /// </summary>
    public static bool IsParallelGateway(this ActivityDefinition activity) => IsExplicitParallelGateway(activity) || IsImplicitParallelGateway(activity);
    public static bool IsExplicitParallelGateway(this ActivityDefinition activity) => activity.CustomType == ParallelGateway.CustomType;
    public static bool IsImplicitParallelGateway(this ActivityDefinition activity) => activity.CustomType == ServiceTaskActivity.CustomType || activity.CustomType == StartEvent.CustomType || activity.CustomType == MessageCatchEvent.CustomType || activity.CustomType == TimerCatchEvent.CustomType;

    public static bool IsTerminateEvent(this ActivityDefinition activity) => activity.CustomType == TerminateEvent.CustomType;
}
