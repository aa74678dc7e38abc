/*
 * Holds the single authorization policy name for the workflow API.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public static class PolicyNames
    {
        public const string WorkflowApi = "WorkflowApi";
    }
}
