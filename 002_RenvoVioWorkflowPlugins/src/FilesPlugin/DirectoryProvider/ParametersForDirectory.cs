/*
 * Parameter keys for directory actions, covering paths, copy target, masks, subdirectory flags and
 * parameter name, purpose and type.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.DirectoryProvider
{
    public enum ParametersForDirectory
    {
        NotCorrect,
        Path,
        NewPath,
        IdentifyByFullName,
        CopyPath,
        MaskFiles,
        MaskSubDirectories,
        ParameterName,
        ParameterPurpose,
        ParameterType,
        SubDirectory,
        WithFilesAndSubDirectory
    }
}
