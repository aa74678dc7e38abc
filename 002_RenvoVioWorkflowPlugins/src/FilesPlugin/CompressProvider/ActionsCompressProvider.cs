/*
 * Keys under which CompressProvider registers its compress and uncompress actions.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.CompressProvider
{
    public enum  ActionsCompressProvider
    {
        NotCorrect,
        DirectoryCompress,
        FilesCompress,
        FileUncompress
    }
}
