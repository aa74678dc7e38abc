/*
 * Holds LDAP connection, bind and search settings, with nullable fields so that several partial
 * configurations can be layered on each other. Merge fills only the gaps in the current instance
 * from another one, so a chain of Merge calls gives precedence to the earliest source, and Default
 * supplies the last-resort values. Clone is a shallow MemberwiseClone, so a copy shares the
 * PwdEncrypted array and the AttributeMapping object with its original.
 */
using System.Text.Json.Serialization;

namespace RenvoVio.WorkflowServer.Identity.IdentityDataProvider
{
    public class LDAPConf
    {
        /// <summary>
        /// Nullable, like Port, Ssl and Anonymous, so that Merge can tell "not set" apart from an
        /// explicit false or zero.
        /// </summary>
        public bool? Enabled { get; set; }
        public string Host { get; set; }
        public int? Port { get; set; }
        public string Dn { get; set; }
        public string Pwd { get; set; }
        public byte[] PwdEncrypted {get;set;}
        public string DistinguishedName { get; set; }
        public bool? Ssl { get; set; }
        public string Filter { get; set; }
        public bool? Anonymous { get; set; }
        public LdapAttributeMapping AttributeMapping { get; set; }

        public LDAPConf Clone()
        {
            return (LDAPConf) MemberwiseClone();
        }

        /// <summary>
        /// Mutates and returns this, so calls can be chained. Strings count as missing when null or
        /// empty, and nullable values only when null. For example, Host "" merged with Host "a"
        /// becomes "a", while Ssl false stays false even if the other source says true.
        /// </summary>
        public LDAPConf Merge(LDAPConf ldapConf)
        {
            if(ldapConf == null)
                return this;
            this.Enabled ??= ldapConf.Enabled;
            this.Host = ValueOrDefault(this.Host, ldapConf.Host);
            this.Dn = ValueOrDefault(this.Dn, ldapConf.Dn);
            this.Pwd = ValueOrDefault(this.Pwd, ldapConf.Pwd);
            this.DistinguishedName = ValueOrDefault(this.DistinguishedName, ldapConf.DistinguishedName);
            this.Port ??= ldapConf.Port;
            this.Ssl ??= ldapConf.Ssl;
            this.Filter = ValueOrDefault(this.Filter, ldapConf.Filter);
            this.Anonymous ??= ldapConf.Anonymous;

            // An encrypted password is copied only when this instance has neither a plain nor an
            // encrypted one. Pwd was already merged above, so a plain password from either source
            // stops the encrypted one from being taken.
            if(string.IsNullOrEmpty(Pwd))
                if(this.PwdEncrypted == null || this.PwdEncrypted.Length == 0)
                    this.PwdEncrypted = ldapConf.PwdEncrypted;

            if (ldapConf.AttributeMapping == null)
                return this;
            // When this instance has no mapping, the other's mapping object is adopted by
            // reference, and later Merge calls on this instance then write into that shared
            // object.
            if (this.AttributeMapping == null)
            {
                this.AttributeMapping = ldapConf.AttributeMapping;
                return this;
            }

            // Mapping entries follow the same gap-filling rule as the top-level fields.
            this.AttributeMapping.UseDomainPrefixInLogin ??= ldapConf.AttributeMapping.UseDomainPrefixInLogin;

            this.AttributeMapping.CommonName = ValueOrDefault(this.AttributeMapping.CommonName, ldapConf.AttributeMapping.CommonName);
            
            this.AttributeMapping.Mail = ValueOrDefault(this.AttributeMapping.Mail, ldapConf.AttributeMapping.Mail);
            
            this.AttributeMapping.Uid = ValueOrDefault(this.AttributeMapping.Uid, ldapConf.AttributeMapping.Uid);
            
            this.AttributeMapping.MemberOf = ValueOrDefault(this.AttributeMapping.MemberOf, ldapConf.AttributeMapping.MemberOf);
            
            this.AttributeMapping.DomainComponent = ValueOrDefault(this.AttributeMapping.DomainComponent, ldapConf.AttributeMapping.DomainComponent);
            
            this.AttributeMapping.DomainLogin = ValueOrDefault(this.AttributeMapping.DomainLogin, ldapConf.AttributeMapping.DomainLogin);

            return this;
        }

        /// <summary>
        /// Leaves Host, Port, Dn and DistinguishedName unset. Connect then falls back to the
        /// library's default port.
        /// </summary>
        public static LDAPConf Default()
        {
            return new LDAPConf()
            {
                Enabled = false, 
                Ssl = false, 
                Filter = "(objectClass=inetOrgPerson)", 
                Anonymous = false, 
                AttributeMapping = LdapAttributeMapping.Default()
            };
        }

        private static string ValueOrDefault(string value, string defaultValue)
        {
            if (string.IsNullOrEmpty(value)) return defaultValue;

            return value;
        }
    }
}
