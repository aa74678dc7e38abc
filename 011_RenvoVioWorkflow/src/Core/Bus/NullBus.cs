/*
 * Declares NullBus, an IWorkflowBus implementation whose only shown member is an empty
 * constructor.
 */
namespace RenvoVio.Workflow.Core.Bus
{
    public class NullBus : IWorkflowBus
    {
        public NullBus()
        {
        }
    }
}
