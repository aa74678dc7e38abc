/*
 * Chooses the reaction of an exception handler, which is a retry count, a target activity or
 * state, or ignore, and returns the activity builder.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface IActivityExceptionHandlerBuilder : IActivityBuilder
    {
        IActivityBuilder Retry(int retryCount);
        IActivityBuilder SetActivity(ActivityDefinition activity);
        IActivityBuilder SetState(string stateName);
        IActivityBuilder Ignore();
    }
}
