/*
 * Settings keys for files lists; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.ListFilesProvider
{
    public enum SettingsListFiles
    {
        NotCorrect
    }
}
