/*
 * Two-value switch whose default value zero is ValidateAndSave; the other value is NoSave.
 */
namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    public enum SaveStrategy
    {
        ValidateAndSave,
        NoSave
    }
}
