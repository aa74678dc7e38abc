/*
 * Holds the secret type name used for access tokens.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public static class SecretTypes
    {
        public const string AccessToken = "AccessToken";
    }
}
