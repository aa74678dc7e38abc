/*
 * Short claim type names for external logins and roles.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public static class WfsClaimTypes
    {
        public const string ExternalLogins = "ext_logins";
        public const string Roles = "roles";
    }
}
