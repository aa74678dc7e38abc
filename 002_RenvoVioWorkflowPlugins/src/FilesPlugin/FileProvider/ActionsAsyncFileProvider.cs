/*
 * Asynchronous file action keys, reading and writing, after NotCorrect.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.FileProvider
{
    public enum ActionsAsyncFileProvider
    {
        NotCorrect,
        FileRead,
        FileWrite
    }
}
