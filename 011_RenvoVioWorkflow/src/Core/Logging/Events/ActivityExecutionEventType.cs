/*
 * Enumerates events logged while activities run: start, end and resume of execution, process and
 * subprocess setup, action and condition calls and their outcomes, transitions, timeouts, errors
 * and their handling, and changes of state or activity.
 */
namespace RenvoVio.Workflow.Core.Logging.Events
{
    public enum ActivityExecutionEventType
    {
        StartExecution,
        EndExecution,
        ResumeExecution,
        InitializeProcess,
        InitializeSubProcess,
        SelectActivity,
        ExecuteCustomActivity,
        CallAction,
        CallCondition,
        CallActionCondition,
        CallActionFromProvider,
        CallConditionFromProvider,
        FoundAlwaysCondition,
        FoundCondition,
        FoundOtherwiseCondition,
        ActionNotImplemented,
        ActionConditionNotImplemented,
        ActivityExecutionError,
        InverseCondition,
        ExecuteTransition,
        IdleTimeout,
        ExecuteAttempt,
        HandlingTimeout,
        HandlingException,
        TriggerTransition,
        SetActivityWithExecution,
        SetState,
        SetActivity
    }
}
