namespace RenvoVio.WorkflowServer.Model
{
    /// <summary>
    /// One row of the server's process history (who could act on a transition and when it was
    /// taken).
    /// </summary>
    public class WorkflowServerProcessHistoryItem
    {
        public Guid Id { get; set; }

        public Guid ProcessId { get; set; }

        public string IdentityId { get; set; }

        public string AllowedToEmployeeNames { get; set; }

        public DateTime? TransitionTime { get; set; }

        public long Order { get; set; }

        public string InitialState { get; set; }

        public string DestinationState { get; set; }

        public string Command { get; set; }
    }
}
