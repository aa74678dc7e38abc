/*
 * FileExists is value 1; NotCorrect is 0 and the default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.FileProvider
{
    public enum ConditionsForFile
    {
        NotCorrect,
        FileExists
    }
}
