/*
 * Holds LDAP connection and search settings. Nullable flags and the string fields can be layered:
 * Merge fills this instance's unset values from another configuration, and Default supplies the
 * baseline values. Clone gives a shallow copy.
 */
namespace RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider;

public class LDAPConf
{
    public bool? Enabled { get; set; }

    public string Host { get; set; }

    public int? Port { get; set; }

    public string Dn { get; set; }

    public string Pwd { get; set; }

    public byte[] PwdEncrypted { get; set; }

    public string DistinguishedName { get; set; }

    public bool? Ssl { get; set; }

    public string Filter { get; set; }

    public bool? Anonymous { get; set; }

    public LdapAttributeMapping AttributeMapping { get; set; }

    /// <summary>
    /// A shallow copy, so the clone shares the same AttributeMapping object and PwdEncrypted array
    /// as the source.
    /// </summary>
    public LDAPConf Clone()
    {
        return (LDAPConf)MemberwiseClone();
    }

    /// <summary>
    /// Changes this instance in place and returns it. Null flags and empty strings are filled from
    /// the argument, while values already set are kept. For example, Host "" merged with Host
    /// "ldap1" becomes "ldap1", but Port 1389 stays 1389.
    /// </summary>
    public LDAPConf Merge(LDAPConf ldapConf)
    {
        if (ldapConf == null) return this;

        Enabled ??= ldapConf.Enabled;
        Port ??= ldapConf.Port;
        Ssl ??= ldapConf.Ssl;
        Anonymous ??= ldapConf.Anonymous;
        Host = ValueOrDefault(Host, ldapConf.Host);
        Dn = ValueOrDefault(Dn, ldapConf.Dn);
        Pwd = ValueOrDefault(Pwd, ldapConf.Pwd);
        DistinguishedName = ValueOrDefault(DistinguishedName, ldapConf.DistinguishedName);
        Filter = ValueOrDefault(Filter, ldapConf.Filter);

            
        // The encrypted password is taken from the other configuration only when this one has
        // neither a plain nor an encrypted password.
        if ((string.IsNullOrEmpty(Pwd)) && (PwdEncrypted == null || PwdEncrypted.Length == 0))
            PwdEncrypted = ldapConf.PwdEncrypted;
            
        if (ldapConf.AttributeMapping == null)
            return this;

        if (AttributeMapping == null) 
        {
            // This shares the other configuration's mapping object rather than copying it, so
            // later merges into it change both configurations.
            AttributeMapping = ldapConf.AttributeMapping;
            return this;
        }

        var fromOther = ldapConf.AttributeMapping;
        var current = AttributeMapping;
        current.UseDomainPrefixInLogin ??= fromOther.UseDomainPrefixInLogin;
        AttributeMapping.CommonName = ValueOrDefault(AttributeMapping.CommonName, fromOther.CommonName);
        AttributeMapping.Mail = ValueOrDefault(AttributeMapping.Mail, fromOther.Mail);
        AttributeMapping.Uid = ValueOrDefault(AttributeMapping.Uid, fromOther.Uid);
        AttributeMapping.MemberOf = ValueOrDefault(AttributeMapping.MemberOf, fromOther.MemberOf);
        AttributeMapping.DomainComponent = ValueOrDefault(AttributeMapping.DomainComponent, fromOther.DomainComponent);
        AttributeMapping.DomainLogin = ValueOrDefault(AttributeMapping.DomainLogin, fromOther.DomainLogin);

        return this;
    }

    public static LDAPConf Default()
    {
        return new LDAPConf
        {
            Enabled = false,
            Ssl = false,
            Filter = "(objectClass=inetOrgPerson)",
            Anonymous = false,
            AttributeMapping = LdapAttributeMapping.Default()
        };
    }

    /// <summary>
    /// An empty string counts as unset, just like null.
    /// </summary>
    private static string ValueOrDefault(string value, string defaultValue) => string.IsNullOrEmpty(value) ? defaultValue : value;
}
