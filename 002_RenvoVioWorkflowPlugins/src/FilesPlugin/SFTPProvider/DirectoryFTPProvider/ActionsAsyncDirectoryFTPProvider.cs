/*
 * Asynchronous FTP directory action keys; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.DirectoryFTPProvider
{
    public enum ActionsAsyncDirectoryFTPProvider
    {
        NotCorrect
    }
}
