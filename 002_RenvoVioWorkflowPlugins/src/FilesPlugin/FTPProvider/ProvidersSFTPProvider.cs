/*
 * Lists the FTP sub-providers, one for directories and one for files.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.FTPProvider
{
    public enum ProvidersSFTPProvider
    {
        NotCorrect,

        DirectoryFTPProvider,

        FileFTPProvider
    }
}
