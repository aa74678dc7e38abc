namespace RenvoVio.Workflow.Plugins.FilesPlugin
{
    /// <summary>
    /// Names of the providers in this plugin; NotCorrect comes first so the default value matches
    /// no provider.
    /// </summary>
    public enum ProvidersFilePlugin
    {
        NotCorrect,
        /// <summary>
        /// Working with a file
        /// </summary>
        FileProvider,
        /// <summary>
        /// Working with a files list
        /// </summary>
        ListFilesProvider,
        /// <summary>
        /// Working with a directory
        /// </summary>
        DirectoryProvider,
        /// <summary>
        /// Compress and uncompress
        /// </summary>
        CompressProvider,
        /// <summary>
        /// FTP
        /// </summary>
        FTPProvider
    }
}
