/*
 * Says which of three scheme levels is meant: workflow scheme, process scheme, or process
 * instance.
 */
namespace RenvoVio.Workflow.Core.Fault
{
    public enum SchemeLocation
    {
        WorkflowScheme,
        WorkflowProcessScheme,
        WorkflowProcessInstance
    }
}
