/*
 * FileRead is 1 and FileWrite is 2; NotCorrect is 0, the default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.FileProvider
{
    public enum ActionsAsyncForFile
    {
        NotCorrect,
        FileRead,
        FileWrite
    }
}
