/*
 * FTP file condition keys; only NotCorrect is declared.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.SFTPProvider.FileFTPProvider
{
    public enum ConditionsFileFTPProvider
    {
        NotCorrect
    }
}
