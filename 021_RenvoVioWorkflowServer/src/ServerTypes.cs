/*
 * Server type values: all 0, admin 1, forms 2.
 */
namespace RenvoVio.WorkflowServer
{
    public enum ServerTypes
    {
        All = 0,
        Admin = 1,
        Forms = 2
    }
}
