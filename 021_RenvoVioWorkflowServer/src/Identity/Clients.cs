/*
 * Lower-case client identifier constants for forms, admin, workflow API and mobile clients.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public static class Clients
    {
        public const string Forms = "forms";
        public const string Admin = "admin";
        public const string WorkflowApi = "workflowapi";
        public const string Mobile = "mobile";
    }
}
