/*
 * Settings keys for directories; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.DirectoryProvider
{
    public enum SettingsDirectory
    {
        NotCorrect
    }
}
