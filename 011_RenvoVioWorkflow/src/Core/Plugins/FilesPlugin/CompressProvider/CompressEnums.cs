/*
 * Declares the compression provider's enums; only ActionsForCompress and ParametersForCompress
 * list real members, and these are the keys CompressProvider registers and reads.
 */
namespace RenvoVio.Workflow.Core.Plugins.FilesPlugin.CompressProvider
{
    public enum ActionsAsyncForCompress
    {
        NotCorrect = 0
    }

    public enum ConditionsForCompress
    {
        NotCorrect = 0
    }

    public enum ConditionsAsyncForCompress
    {
        NotCorrect = 0
    }

    public enum ActionsForCompress
    {
        /// <summary>
        /// These three members are the keys under which CompressProvider registers its action
        /// delegates and parameter formats.
        /// </summary>
        NotCorrect = 0, DirectoryCompress, FilesCompress, FileUnсompress
    }

    public enum ParametersForCompress
    {
        /// <summary>
        /// CompressProvider passes these members to GetParameter to read values and to
        /// HelperEnum.GetName to name designer parameters, so renaming one changes both sides
        /// together.
        /// </summary>
        NotCorrect = 0, ArchivePath, DirectoryPath, FilesPaths, SubDirectory, MaskSubDirectories, MaskFiles, ArchiveType
    }
}
