/*
 * Lists how an activity can react to timeouts, including Reject; NotCorrect is the zero default.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum ActivityTimeoutType
    {
        NotCorrect,
        SetActivity,
        SetState,
        Retry,
        Reject
    }
}
