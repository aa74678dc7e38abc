/*
 * DirectoryExists is value 1; NotCorrect is 0 and the default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.DirectoryProvider
{
    public enum ConditionsForDirectory
    {
        NotCorrect,
        DirectoryExists
    }
}
