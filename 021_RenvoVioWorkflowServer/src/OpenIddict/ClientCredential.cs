// ReSharper disable CheckNamespace
namespace RenvoVio.WorkflowServer.OpenIddict
// ReSharper restore CheckNamespace
{
    /// <summary>
    /// Pairs a client identifier with its secret; OpenIddictServerSettings keeps an array of these
    /// in ClientCredentials.
    /// </summary>
    public class ClientCredential
    {
        public ClientCredential(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }
    }
}
