/*
 * Contract for a provider exposing a readable and writable Disabled flag.
 */
namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    public interface IDisableProvider
    {
        bool Disabled { get; set; }
    }
}
