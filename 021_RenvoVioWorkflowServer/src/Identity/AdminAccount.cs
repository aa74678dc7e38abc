/*
 * Holds the fixed subject string "admin" for the administrator account.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public static class AdminAccount
    {
        public const string Subject = "admin";
    }
}
