/*
 * Asynchronous FTP file action keys; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.FileFTPProvider
{
    public enum ActionsAsyncFileFTPProvider
    {
        NotCorrect
    }
}
