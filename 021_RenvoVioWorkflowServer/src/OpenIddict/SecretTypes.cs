/*
 * Secret type constants; nameof makes AccessToken's value the string "AccessToken".
 */
namespace RenvoVio.WorkflowServer.OpenIddict
{
    public static class SecretTypes
    {
        public const string AccessToken = nameof(AccessToken);
    }
}
