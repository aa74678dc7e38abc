/*
 * Authentication scheme name constants for the workflow API, admin panel and designer.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public static class AuthenticationSchemes
    {
        public const string WorkflowApi = "WorkflowApi";
        public const string AdminPanel = "AdminPanel";
        public const string Designer = "Designer";
    }
}
