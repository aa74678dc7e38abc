/*
 * Holds only NotCorrect, so CompressProvider registers no asynchronous conditions.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.CompressProvider
{
    public enum ConditionsAsyncCompressProvider
    {
        NotCorrect
    }
}
