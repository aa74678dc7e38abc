/*
 * Settings keys for compression; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.CompressProvider
{
    public enum SettingsCompress
    {
        NotCorrect
    }
}
