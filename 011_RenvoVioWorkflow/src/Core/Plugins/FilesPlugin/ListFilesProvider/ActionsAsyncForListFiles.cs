/*
 * One asynchronous member, FilesListRead at 1, follows NotCorrect at 0.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.ListFilesProvider
{
    public enum ActionsAsyncForListFiles
    {
        NotCorrect,
        FilesListRead
    }
}
