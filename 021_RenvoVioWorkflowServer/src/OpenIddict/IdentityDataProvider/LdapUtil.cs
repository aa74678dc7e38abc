/*
 * Turns LDAP entries into User objects. It matches each attribute name, case-insensitively,
 * against the attribute mapping. It builds the domain from the entry DN's domain components, and
 * it reduces group DNs to their common names. DeconstructStringAttribute splits a DN into
 * lowercased type and value pairs for the other helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Novell.Directory.Ldap;

namespace RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider
{
    public static class LdapUtil
    {
        public static User ToUser(LdapAttributeMapping attributeMapping, LdapEntry entry)
        {
            var lower = attributeMapping.ToLower();
            var user = new User
            {
                Domain = GetDomain(entry, lower.DomainComponent),
                UseDomainPrefixInLogin = lower.UseDomainPrefixInLogin ?? false
            };

            // When the entry has several attributes that match the same mapping name, the last one
            // wins.
            foreach (var ldapAttribute in entry.GetAttributeSet())
            {
                var name = ldapAttribute.Name.ToLower();
                
                if (lower.CommonName.Equals(name))
                    user.Name = ldapAttribute.StringValue;

                if (lower.Mail.Equals(name))
                    user.Email = ldapAttribute.StringValue;

                if (lower.Uid.Equals(name))
                    user.Uid = ldapAttribute.StringValue;

                if (lower.MemberOf.Equals(name))
                    user.Groups = GetGroupNames(ldapAttribute.StringValueArray, lower.CommonName);

                if (lower.DomainLogin.Equals(name))
                    user.DomainLogin = ldapAttribute.StringValue;

            }

            return user;
        }

        private static IEnumerable<string> GetGroupNames(IEnumerable<string> groups, string commonNameKey)
        {
            // For each group DN, it takes the first component whose type equals the common-name
            // key. First throws if a group DN has no such component.
            return groups.Select(g => DeconstructStringAttribute(g).First(x => x.Key == commonNameKey).Value);
        }

        private static string GetDomain(LdapEntry entry, string domainComponentKey)
        {
            // For example, a DN "uid=jdoe,ou=people,dc=example,dc=com" with key "dc" gives
            // "example.com". A DN with no matching components gives an empty string.
            return string.Join(".",
                DeconstructStringAttribute(entry.Dn)
                    .Where(x => x.Key == domainComponentKey)
                    .Select(x=>x.Value));
        }

        private static IEnumerable<KeyValuePair<string, string>> DeconstructStringAttribute(string attr)
        {
            var partsWithTypes = LdapDn.ExplodeDn(attr, false);
            var partsWithoutTypes = LdapDn.ExplodeDn(attr, true);
            for (var i = 0; i < partsWithTypes.Length; i++)
            {
                var wot = partsWithoutTypes[i];
                // ExplodeDn(false) gives components such as "dc=example", and ExplodeDn(true)
                // gives "example". The value's position marks where the type ends. For
                // "dc=example" the index is 3, so the type is Substring(0, 2), "dc", which drops
                // the '='. Components where the value is not found after the start are skipped.
                var typeDividerIndex = partsWithTypes[i].IndexOf(wot, StringComparison.InvariantCulture);
                if(typeDividerIndex <= 0)
                    continue;
                var type = partsWithTypes[i].Substring(0, typeDividerIndex - 1);
                yield return new KeyValuePair<string, string>(type.ToLower(), wot);
            }
        }
    }

}
