/*
 * Names the LDAP attributes that LdapUtil.ToUser reads into each User field, and says whether
 * logins carry a domain prefix. ToLower gives a lower-cased copy for case-insensitive matching,
 * and Default gives common attribute names.
 */
using System.Text.Json.Serialization;

namespace RenvoVio.WorkflowServer.Identity.IdentityDataProvider
{
    public class LdapAttributeMapping 
    {
        public string CommonName { get; set; }
        public string Mail { get; set; }
        public string Uid { get; set; }
        public string MemberOf { get; set; }
        public string DomainComponent { get; set; }
        public string DomainLogin { get; set; }
        public bool? UseDomainPrefixInLogin { get; set; }

        /// <summary>
        /// Returns a new instance, and null names stay null. UseDomainPrefixInLogin is copied
        /// unchanged.
        /// </summary>
        public LdapAttributeMapping ToLower()
        {
            return new LdapAttributeMapping()
            {
                CommonName = CommonName?.ToLower(),
                Mail = Mail?.ToLower(),
                Uid = Uid?.ToLower(),
                MemberOf = MemberOf?.ToLower(),
                DomainComponent = DomainComponent?.ToLower(),
                DomainLogin = DomainLogin?.ToLower(),
                UseDomainPrefixInLogin = UseDomainPrefixInLogin
            };
        }

        /// <summary>
        /// Uid and DomainLogin both default to "uid", so the external id and the login come from
        /// the same attribute unless one is overridden.
        /// </summary>
        public static LdapAttributeMapping Default()
        {
            return new LdapAttributeMapping()
            {
                CommonName = "cn", Mail = "mail", 
                Uid = "uid", MemberOf = "memberof", 
                DomainComponent = "dc", DomainLogin = "uid", UseDomainPrefixInLogin = true
            };
        }
    }
}
