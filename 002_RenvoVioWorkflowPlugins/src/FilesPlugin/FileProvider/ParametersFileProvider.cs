/*
 * Parameter keys for file actions: paths, mode, access and share names, text, buffer size and
 * parameter metadata.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.FileProvider
{
    public enum ParametersFileProvider
    {
        NotCorrect,
        Path,
        NewPath,
        PathForMove,
        PathForCopy,
        FileMode,
        FileAccess,
        FileShare,
        Text,
        ParameterName,
        BufferSize,
        ParameterPurpose,
        ParameterType
    }
}
