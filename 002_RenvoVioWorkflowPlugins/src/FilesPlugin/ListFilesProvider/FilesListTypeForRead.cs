/*
 * Read choices for a files list: Byte or String.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.ListFilesProvider
{
    public enum FilesListTypeForRead
    {
        NotCorrect,
        Byte,
        String
    }
}
