/*
 * Output forms for files content: Dictionary or String.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.ListFilesProvider
{
    public enum WriteFilesContentAs
    {
        NotCorrect,
        Dictionary,
        String
    }
}
