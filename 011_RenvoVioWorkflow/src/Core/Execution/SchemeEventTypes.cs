namespace RenvoVio.Workflow.Core.Execution
{
    /// <summary>
    /// Event types written as "EventType" to the process log for scheme errors.
    /// </summary>
    public enum SchemeEventTypes
    {
        ActorExpressionExecutionError
    }
}
