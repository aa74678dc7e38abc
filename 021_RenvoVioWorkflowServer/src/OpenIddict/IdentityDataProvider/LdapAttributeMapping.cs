/*
 * Names the LDAP attributes that hold a user's common name, mail, uid, group membership, domain
 * components and domain login. Default gives the standard attribute names.
 */
namespace RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider;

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
    /// Returns a new lowercased copy and leaves this one unchanged; null names stay null. LdapUtil
    /// compares these against lowercased attribute names, so matching ignores case.
    /// </summary>
    public LdapAttributeMapping ToLower()
    {
        return new LdapAttributeMapping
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

    public static LdapAttributeMapping Default()
    {
        return new LdapAttributeMapping
        {
            CommonName = "cn",
            Mail = "mail",
            Uid = "uid",
            MemberOf = "memberof",
            DomainComponent = "dc",
            DomainLogin = "uid",
            UseDomainPrefixInLogin = true
        };
    }
}
