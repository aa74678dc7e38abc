/*
 * Computes a new entry's attribute value from its name and source; NovellMethods stores it via
 * ToString.
 */
namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models
{
    public delegate object AttributeInitializer(string name, ActiveDirectorySource source);
}
