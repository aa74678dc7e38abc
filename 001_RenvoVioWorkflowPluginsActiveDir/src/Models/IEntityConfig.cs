/*
 * Exposes an entity's search base DN and its common-name attribute name.
 */
namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models
{
    public interface IEntityConfig
    {
        string SearchBaseDn { get; set; }
        string CommonNameAttribute { get; set; }
    }
}
