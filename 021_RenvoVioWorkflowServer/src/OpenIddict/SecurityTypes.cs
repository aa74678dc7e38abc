/*
 * Lowercase string constants naming three security modes: basic, oidc and none.
 */
namespace RenvoVio.WorkflowServer.OpenIddict
{
    public static class SecurityTypes
    {
        public const string Basic = "basic";
        public const string Oidc = "oidc";
        public const string None = "none";
    }
}
