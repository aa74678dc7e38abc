using RenvoVio.WorkflowServer.OpenIddict;

namespace RenvoVio.WorkflowServer.Model
{
    /// <summary>
    /// One way a user signs in: a password, a domain login or an external provider's id.
    /// </summary>
    public class Credential
    {
        public Guid Id { get; set; }

        public string Login { get; set; }

        public AuthTypes AuthType { get; set; }

        public string PasswordHash { get; set; }

        public string PasswordSalt { get; set; }

        public string ExternalProviderName { get; set; }
    }
}
