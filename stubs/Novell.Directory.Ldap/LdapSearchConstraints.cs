// A stand-in for Novell.Directory.Ldap's LdapSearchConstraints (package not served for net10.0):
// the client-side limits a search is sent with.
namespace Novell.Directory.Ldap
{
    public class LdapSearchConstraints
    {
        /// <summary>
        /// The most entries a search may return; zero means no client-side limit.
        /// </summary>
        public int MaxResults { get; set; }
    }
}
