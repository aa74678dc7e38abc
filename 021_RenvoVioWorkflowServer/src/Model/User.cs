using RenvoVio.WorkflowServer.Faults;
using RenvoVio.WorkflowServer.Model.Users;

namespace RenvoVio.WorkflowServer.Model
{
    /// <summary>
    /// A server user with its roles and credentials, as read from the user store.
    /// </summary>
    public class User
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string ExternalId { get; set; }

        public string TenantId { get; set; }

        public string Extensions { get; set; }

        public bool IsLocked { get; set; }

        /// <summary>
        /// Optimistic concurrency stamp; every update writes a new one.
        /// </summary>
        public Guid Lock { get; set; }

        public List<string> Roles { get; set; } = new List<string>();

        public List<Credential> Credentials { get; set; } = new List<Credential>();

        /// <summary>
        /// A blank tenantId asserts nothing; any other value must equal the user's tenant.
        /// </summary>
        public void AssertTenantId(string tenantId)
        {
            if (!string.IsNullOrWhiteSpace(tenantId) && tenantId != TenantId)
            {
                throw new UserTenantIdAssertException();
            }
        }
    }
}
