/*
 * Parameter keys that CompressProvider actions read; the format methods also build parameter names
 * from these members.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.CompressProvider
{
    public enum  ParametersForCompress
    {
        NotCorrect,
        ArchivePath,
        DirectoryPath,
        FilesPaths,
        SubDirectory,
        MaskSubDirectories,
        MaskFiles,
        ArchiveType
    }
}
