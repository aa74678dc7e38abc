/*
 * Four file operations, 1 to 4, follow NotCorrect, which is 0 and the default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.FileProvider
{
    public enum ActionsForFile
    {
        NotCorrect,
        FileDelete,
        FileMove,
        FileCopy,
        FileRename
    }
}
