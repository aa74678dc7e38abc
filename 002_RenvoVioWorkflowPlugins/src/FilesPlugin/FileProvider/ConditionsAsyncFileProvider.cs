/*
 * Asynchronous file condition keys; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.FileProvider
{
    public enum ConditionsAsyncFileProvider
    {
        NotCorrect
    }
}
