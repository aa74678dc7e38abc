/*
 * Asynchronous files-list action keys; FilesListRead follows NotCorrect.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.ListFilesProvider
{
    public enum ActionsAsyncListFilesProvider
    {
        NotCorrect,
        FilesListRead
    }
}
