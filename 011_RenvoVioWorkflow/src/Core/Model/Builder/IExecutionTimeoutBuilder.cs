/*
 * Sets the reaction to an execution timeout, which is a retry count, a target activity or a state,
 * and returns the activity builder.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface IExecutionTimeoutBuilder : IActivityBuilder
    {
        new IActivityBuilder Retry(int retryCount);
        new IActivityBuilder SetActivity(ActivityDefinition activityDefinition);
        IActivityBuilder SetState(string stateName);
    }
}
