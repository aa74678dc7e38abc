/*
 * Settings keys for FTP directories; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.DirectoryFTPProvider
{
    public enum SettingsDirectoryFTPProvider
    {
        NotCorrect
    }
}
