/*
 * Parameter keys for directory transfers: host, username, password, port, local and remote paths,
 * and protocol.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.DirectoryFTPProvider
{
    public enum ParametersDirectoryFTPProvider
    {
        NotCorrect,
        Host,
        Username,
        Password,
        Port,
        LocalPath,
        RemotePath,
        Protocol
    }
}
