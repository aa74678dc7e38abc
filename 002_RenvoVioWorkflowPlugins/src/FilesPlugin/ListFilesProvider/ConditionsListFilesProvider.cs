/*
 * Files-list condition keys: NotCorrect and FilesListExists.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.ListFilesProvider
{
    public enum ConditionsListFilesProvider
    {
        NotCorrect,
        FilesListExists
    }
}
