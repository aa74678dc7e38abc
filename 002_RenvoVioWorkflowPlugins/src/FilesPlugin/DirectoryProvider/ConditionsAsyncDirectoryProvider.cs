/*
 * Asynchronous directory condition keys; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.DirectoryProvider
{
    public enum ConditionsAsyncDirectoryProvider
    {
        NotCorrect
    }
}
