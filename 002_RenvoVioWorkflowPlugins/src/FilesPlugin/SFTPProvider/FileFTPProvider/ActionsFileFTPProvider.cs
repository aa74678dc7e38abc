/*
 * FTP file action keys: FileDownload and FileUpload.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.FileFTPProvider
{
    public enum ActionsFileFTPProvider
    {
        NotCorrect,
        FileDownload,
        FileUpload
    }
}
