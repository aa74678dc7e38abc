/*
 * Declares only NotCorrect, so CompressProvider registers no asynchronous actions.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.CompressProvider
{
    public enum  ActionsAsyncCompressProvider
    {
        NotCorrect
    }
}
