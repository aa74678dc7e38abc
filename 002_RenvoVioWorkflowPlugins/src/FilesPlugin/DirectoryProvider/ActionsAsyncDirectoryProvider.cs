/*
 * Asynchronous directory action keys; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.DirectoryProvider
{
    public enum ActionsAsyncDirectoryProvider
    {
        NotCorrect
    }
}
