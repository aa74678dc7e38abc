/*
 * Holds a single member, NotCorrect, which is value 0 and the default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.FileProvider
{
    public enum ConditionsAsyncForFile
    {
        NotCorrect
    }
}
