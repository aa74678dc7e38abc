/*
 * Parameter keys for directory operations, numbered 0 to 11 in declaration order, with NotCorrect
 * at 0 as the default.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.DirectoryProvider
{
    public enum ParametersForDirectory
    {
        /// <summary>
        /// Values are implicit, so inserting a member renumbers every later one.
        /// </summary>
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
