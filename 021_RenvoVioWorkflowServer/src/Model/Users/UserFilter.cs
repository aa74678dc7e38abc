namespace RenvoVio.WorkflowServer.Model.Users
{
    /// <summary>
    /// Substring filters on the user list; blank fields do not filter.
    /// </summary>
    public class UserFilter
    {
        public string Search { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string Role { get; set; }

        public string TenantId { get; set; }
    }
}
