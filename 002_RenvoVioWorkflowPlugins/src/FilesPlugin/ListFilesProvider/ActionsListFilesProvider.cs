/*
 * Files-list action keys: delete, move, copy and rename across several files.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.ListFilesProvider
{
    public enum ActionsListFilesProvider
    {
        NotCorrect,
        FilesListDelete,
        FilesListMove,
        FilesListCopy,
        FilesListRename
    }
}
