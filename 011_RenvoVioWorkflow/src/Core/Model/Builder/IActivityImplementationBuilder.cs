/*
 * Sets the parameter of the action just placed, as a string or an object, and returns the activity
 * builder.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface IActivityImplementationBuilder : IActivityBuilder
    {
        IActivityBuilder ActionParameter(string parameter);
        IActivityBuilder ActionParameter(object parameter);
    }
}
