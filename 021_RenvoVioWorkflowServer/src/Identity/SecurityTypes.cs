/*
 * Security mode constants: basic, oidc and none, all lower-case.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public static class SecurityTypes
    {
        public const string Basic = "basic";
        public const string Oidc = "oidc";
        public const string None = "none";
    }
}
