/*
 * Four file-list operations take values 1 to 4; NotCorrect is 0, the default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.ListFilesProvider
{
    public enum ActionsForListFiles
    {
        NotCorrect,
        FilesListDelete,
        FilesListMove,
        FilesListCopy,
        FilesListRename
    }
}
