/*
 * Settings keys for FTP files; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.FileFTPProvider
{
    public enum SettingsFile
    {
        NotCorrect
    }
}
