/*
 * File condition keys: NotCorrect and FileExists.
 */
namespace RenvoVio.Workflow.Plugins.FilesPlugin.FileProvider
{
    public enum ConditionsFileProvider
    {
        NotCorrect,
        FileExists
    }
}
