/*
 * Parameter keys for file operations, implicitly numbered 0 to 12 in declaration order; NotCorrect
 * is 0 and the default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.FileProvider
{
    public enum ParametersForFile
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
