/*
 * Marks a parameter as temporary, persisted, or owned by the system.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum ParameterPurpose
    {
        Temporary,
        Persistence,
        System
    }
}
