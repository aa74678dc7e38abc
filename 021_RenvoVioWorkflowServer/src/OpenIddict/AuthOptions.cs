/*
 * Three settable strings for issuer, client id and client secret, null until assigned.
 */
namespace RenvoVio.WorkflowServer.OpenIddict
{
    public class AuthOptions
    {
        public string Issuer { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }
    }
}
