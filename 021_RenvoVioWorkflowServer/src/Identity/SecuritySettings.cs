/*
 * Plain settings for how the server authenticates, with a Clone that copies them.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public class SecuritySettings
    {
        public string SecurityType { get; set; }

        public string BasicAuthToken { get; set; }

        public string AccessToken { get; set; }

        public bool OidcToken {  get; set; }

        /// <summary>
        /// MemberwiseClone copies all four values; since they are strings and a bool, changing the
        /// copy does not affect the original.
        /// </summary>
        public SecuritySettings Clone()
        {
            return (SecuritySettings) this.MemberwiseClone();
        }
    }
}
