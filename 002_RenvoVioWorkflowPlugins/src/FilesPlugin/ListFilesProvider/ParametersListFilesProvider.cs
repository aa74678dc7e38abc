/*
 * Parameter keys for files-list actions: names, new name and path, concatenation, copy target,
 * mode, access and share, text, separator, buffer size and output form.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.ListFilesProvider
{
    public enum ParametersListFilesProvider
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
        ParameterType,
        WriteFilesContentAs
    }
}
