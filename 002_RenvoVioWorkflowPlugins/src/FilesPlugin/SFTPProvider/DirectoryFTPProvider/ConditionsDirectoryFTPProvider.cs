/*
 * FTP directory condition keys; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.DirectoryFTPProvider
{
    public enum ConditionsDirectoryFTPProvider
    {
        NotCorrect
    }
}
