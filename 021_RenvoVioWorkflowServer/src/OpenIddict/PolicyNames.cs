/*
 * Authorization policy name constants, one for admin panel access and one for any authenticated
 * access.
 */
namespace RenvoVio.WorkflowServer.OpenIddict
{
    public static class PolicyNames
    {
        public const string AdminPanelAccessRequired = "AdminPalenAccessRequired";
        public const string AuthenticatedAccessRequired = "AuthenticatedAccessRequired";
    }
}
