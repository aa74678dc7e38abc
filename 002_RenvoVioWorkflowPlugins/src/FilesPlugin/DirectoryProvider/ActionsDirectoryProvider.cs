/*
 * Directory action keys: create, delete, move, copy, rename, and listing files or subdirectories.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.DirectoryProvider
{
    public enum ActionsDirectoryProvider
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
