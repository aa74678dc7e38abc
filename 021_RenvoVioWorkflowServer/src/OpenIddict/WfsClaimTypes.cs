/*
 * Custom claim type constants with short snake_case values, such as "user_id" for UserId and
 * "ext_logins" for ExternalLogins.
 */
namespace RenvoVio.WorkflowServer.OpenIddict
{
    public static class WfsClaimTypes
    {
        public const string UserId = "user_id";
        public const string ExternalLogins = "ext_logins";
        public const string Roles = "roles";
        public const string AdminPanelAccess = "admin_panel_access";
    }
}
