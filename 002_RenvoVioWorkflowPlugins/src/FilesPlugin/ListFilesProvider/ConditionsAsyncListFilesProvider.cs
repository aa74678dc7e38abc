/*
 * Asynchronous files-list condition keys; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.ListFilesProvider
{
    public enum ConditionsAsyncListFilesProvider
    {
        NotCorrect
    }
}
