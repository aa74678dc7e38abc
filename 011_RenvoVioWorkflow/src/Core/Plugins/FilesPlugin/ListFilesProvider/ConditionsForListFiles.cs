/*
 * FilesListExists is value 1; NotCorrect is 0 and the default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.ListFilesProvider
{
    public enum ConditionsForListFiles
    {
        NotCorrect,
        FilesListExists
    }
}
