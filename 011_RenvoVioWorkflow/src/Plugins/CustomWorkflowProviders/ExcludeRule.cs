/*
 * Any method that takes no arguments and returns bool fits this delegate.
 */
namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    public delegate bool ExcludeRule();
}
