/*
 * Identity resource name constants for roles and external logins.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public static class IdentityResources
    {
        public const string Roles = "Roles";
        public const string ExternalLogins = "ExternalLogins";
    }
}
