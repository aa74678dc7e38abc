/*
 * Transfer protocol choices FTP, SFTP and HTTP, after NotCorrect.
 */
namespace RenvoVio.Workflow.FilesPlugin.SFTPProvider
{
    public enum Protocols
    {
        NotCorrect,
        FTP,
        SFTP,
        HTTP
    }
}
