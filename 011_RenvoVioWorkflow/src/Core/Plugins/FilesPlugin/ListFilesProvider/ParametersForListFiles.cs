/*
 * Parameter keys for file-list operations, numbered 0 to 15 in order; values are implicit, so
 * inserting a member renumbers every later one.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.ListFilesProvider
{
    public enum ParametersForListFiles
    {
        NotCorrect,
        Names,
        NewName,
        IdentifyByFullName,
        NewPath,
        Concatenation,
        CopyPath,
        ListFilesMode,
        ListFilesAccess,
        ListFilesShare,
        Text,
        Separator,
        ParametersNames,
        BufferSize,
        ParameterPurpose,
        ParameterType
    }
}
