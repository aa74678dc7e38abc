/*
 * Lists eight directory operations after NotCorrect, which is value 0 and so the enum's default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.DirectoryProvider
{
    
    public enum ActionsForDirectory
    {
        NotCorrect,
        DirectoryCreate,
        DirectoryDelete,
        DirectoryMove,
        DirectoryCopy,
        DirectoryRename,
        DirectoryGetFiles,
        DirectoryGetDirectories
    }
}
