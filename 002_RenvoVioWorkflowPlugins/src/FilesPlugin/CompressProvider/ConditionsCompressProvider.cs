/*
 * Holds only NotCorrect, so CompressProvider's condition setup adds nothing.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.CompressProvider
{
    public enum  ConditionsCompressProvider
    {
        NotCorrect
    }
}
