/*
 * Scope name constants whose values equal their member names through nameof, so WorkflowApi is the
 * string "WorkflowApi".
 */
namespace RenvoVio.WorkflowServer.OpenIddict
{
    public static class OpenIddictScopes
    {
        public const string WorkflowApi = nameof(WorkflowApi);
        public const string AdminPanel = nameof(AdminPanel);
        public const string Designer = nameof(Designer);
    }
}
