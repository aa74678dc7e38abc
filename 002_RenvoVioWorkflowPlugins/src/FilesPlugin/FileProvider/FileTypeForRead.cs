/*
 * Read choices for a single file: Byte or String.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.FileProvider
{
    public enum FileTypeForRead
    {
        NotCorrect,
        Byte,
        String
    }
}
