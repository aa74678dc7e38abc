namespace RenvoVio.WorkflowServer.Model.Users
{
    /// <summary>
    /// A user as the admin panel edits it: the user's fields plus its logins. Id is null for a new
    /// user, and Lock is null when the caller does not check concurrency.
    /// </summary>
    public class UserEditModel
    {
        public Guid? Id { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string DomainLogin { get; set; }

        public string TenantId { get; set; }

        /// <summary>
        /// The tenant the user had before this edit; checked against the stored user.
        /// </summary>
        public string OldTenantId { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string Extensions { get; set; }

        public string ExternalId { get; set; }

        public bool IsLocked { get; set; }

        public Guid? Lock { get; set; }

        public List<string> Roles { get; set; } = new List<string>();

        public List<ExternalLogin> ExternalLogins { get; set; } = new List<ExternalLogin>();

        public bool DeleteLoginCredentials { get; set; }
    }
}
