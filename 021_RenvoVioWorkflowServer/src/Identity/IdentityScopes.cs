/*
 * Scope name constants for the workflow API, admin panel, forms and designer.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public static class IdentityScopes
    {
        public const string WorkflowApi = "WorkflowApi";
        public const string AdminPanel = "AdminPanel";
        public const string Forms = "Forms";
        public const string Designer = "Designer";
    }
}
