/*
 * Resource name constants; nameof makes each value equal its member name, so Roles is "Roles".
 */
namespace RenvoVio.WorkflowServer.OpenIddict
{
    public static class OpenIddictResources
    {
        public const string Roles = nameof(Roles);
        public const string ExternalLogins = nameof(ExternalLogins);
    }
}
