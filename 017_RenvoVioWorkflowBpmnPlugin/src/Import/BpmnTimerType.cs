/*
 * Names the kinds of BPMN timer the importer distinguishes, plus Unknown.
 */
namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    public enum BpmnTimerType
    {
        DateTime,

        Interval,

        Cycle,

        Expression,

        Unknown
    }
}
