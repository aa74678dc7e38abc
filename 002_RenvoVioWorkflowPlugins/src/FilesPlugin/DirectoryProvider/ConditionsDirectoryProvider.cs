/*
 * Directory condition keys: NotCorrect and DirectoryExists.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.DirectoryProvider
{
    public enum ConditionsDirectoryProvider
    {
        NotCorrect,
        DirectoryExists
    }
}
