/*
 * Parameter keys for file transfers: URL, host, username, password, port, local and remote paths,
 * and protocol.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.FileFTPProvider
{
    public enum ParametersForFile
    {
        NotCorrect,
        URL,
        Host,
        Username,
        Password,
        Port,
        LocalPath,
        RemotePath,
        Protocol
    }
}
