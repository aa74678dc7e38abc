/*
 * Outcome kinds: the validated variant adds ValidationError, and Success is the default value zero
 * in both.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    public enum ResultType
    {
        Success,
        SystemError
    }
    
    public enum ValidatedResultType
    {
        Success,
        SystemError,
        ValidationError
    }
}
