namespace RenvoVio.Workflow.Core.Bus
{
    /// <summary>
    /// Message bus of a runtime. It has no members of its own; NullBus is the bus used where no
    /// message bus is needed.
    /// </summary>
    public interface IWorkflowBus
    {
    }
}
