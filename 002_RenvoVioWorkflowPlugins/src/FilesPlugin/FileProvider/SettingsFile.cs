/*
 * Settings keys for single files; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.FileProvider
{
    public enum SettingsFile
    {
        NotCorrect
    }
}
