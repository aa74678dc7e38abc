/*
 * Synchronous file action keys: delete, move, copy and rename.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.FileProvider
{
    public enum ActionsFileProvider
    {
        NotCorrect,
        FileDelete,
        FileMove,
        FileCopy,
        FileRename
    }
}
