/*
 * Declares ActionsAsyncForDirectory, which holds only the NotCorrect = 0 placeholder.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.DirectoryProvider
{
    public enum ActionsAsyncForDirectory
    {
        NotCorrect = 0
    }
}
