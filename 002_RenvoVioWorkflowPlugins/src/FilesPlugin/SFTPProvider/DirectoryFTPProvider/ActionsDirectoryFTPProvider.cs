/*
 * FTP directory action keys: DirectoryDownload and DirectoryUpload.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.DirectoryFTPProvider
{
    public enum ActionsDirectoryFTPProvider
    {
        NotCorrect,
        DirectoryDownload,
        DirectoryUpload
    }
}
