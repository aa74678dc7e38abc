/*
 * Sets where an idle timeout leads: to an activity or to a state.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface IIdleTimeoutBuilder
    {
        IActivityBuilder SetActivity(ActivityDefinition activity);
        IActivityBuilder SetState(string stateName);
    }
}
