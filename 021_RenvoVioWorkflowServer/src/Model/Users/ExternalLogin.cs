namespace RenvoVio.WorkflowServer.Model.Users
{
    /// <summary>
    /// A login through an external provider: Name is the provider, ExternalId the user's id there.
    /// </summary>
    public class ExternalLogin
    {
        public Guid Id { get; set; }

        public string ExternalId { get; set; }

        public string Name { get; set; }
    }
}
