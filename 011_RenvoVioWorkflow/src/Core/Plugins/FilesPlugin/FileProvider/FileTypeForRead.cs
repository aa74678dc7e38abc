/*
 * Byte is 1 and String is 2; NotCorrect is 0, the default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.FileProvider
{
    public enum FileTypeForRead
    {
        NotCorrect,
        Byte,
        String
    }
}
