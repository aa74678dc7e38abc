namespace RenvoVio.WorkflowServer.DB
{
    /// <summary>
    /// Settings of the Workflow API the server hosts (config.json "WorkflowApi"); the admin panel
    /// shows them.
    /// </summary>
    public class WorkflowApi
    {
        public bool Enabled { get; set; } = true;

        public string BasePath { get; set; } = "workflow-api";

        public bool DisableSecurity { get; set; }
    }
}
