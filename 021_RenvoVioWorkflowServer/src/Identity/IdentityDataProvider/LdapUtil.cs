/*
 * Converts LDAP entries into User objects by matching attribute names against an
 * LdapAttributeMapping without regard to case. DN strings are split into lower-cased name/value
 * pairs by DeconstructStringAttribute, which both the domain lookup and the group-name extraction
 * rely on.
 */
using Novell.Directory.Ldap;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.WorkflowServer.Identity.IdentityDataProvider
{
    public static class LdapUtil
    {
        /// <summary>
        /// The mapping is lower-cased for each entry, and each attribute name is lower-cased and
        /// checked against every mapped name. One attribute can therefore fill several fields, such
        /// as Uid and DomainLogin under the default mapping.
        /// </summary>
        public static User ToUser(LdapAttributeMapping attributeMapping, LdapEntry entry)
        {
            var am = attributeMapping.ToLower();
            var result = new User
            {
                Domain = GetDomain(entry, am.DomainComponent),
            };
            // Comparing with true turns a null flag into false.
            result.UseDomainPrefixInLogin = true == am.UseDomainPrefixInLogin;
            foreach (var attr in entry.GetAttributeSet())
            {
                var lk = attr.Name.ToLower();
                if (am.CommonName.Equals(lk))
                    result.Name = attr.StringValue;
                if (am.Mail.Equals(lk))
                    result.Email = attr.StringValue;
                if (am.Uid.Equals(lk))
                    result.Uid = attr.StringValue;
                // Each memberOf value is a group DN. The group's name is the value of its first
                // component whose key equals the common-name key.
                if (am.MemberOf.Equals(lk))
                    result.Groups = GetGroupNames(attr.StringValueArray, am.CommonName);
                if (am.DomainLogin.Equals(lk))
                    result.DomainLogin = attr.StringValue;
            }
            return result;
        }

        private static IEnumerable<string> GetGroupNames(IEnumerable<string> groups, string commonNameKey)
        {
            // First throws InvalidOperationException when a group DN has no component with the
            // common-name key.
            return groups.Select(g => DeconstructStringAttribute(g).First(x => x.Key == commonNameKey).Value);
        }

        /// <summary>
        /// Joins the entry DN's domain components in order. For example, DC=corp,DC=example gives
        /// "corp.example", and a DN with no such component gives an empty string.
        /// </summary>
        private static string GetDomain(LdapEntry entry, string domainComponentKey)
        {
            return string.Join(".", DeconstructStringAttribute(entry.Dn).Where(x => x.Key == domainComponentKey).Select(x => x.Value));
        }

        /**
         * <summary>
         * Deconstructs the attribute string value to Key value pairs of its attributes and attribute values.
         * </summary>
         * E.g. from "CN=User0,CN=users,DC=authtest,DC=local" to [cn => User0, cn => users, dc => authtest, dc => local].
         */
        private static IEnumerable<KeyValuePair<string, string>> DeconstructStringAttribute(string attr) {
            // Each component is exploded twice, once with its type and once without. The position
            // of the bare value inside the typed text gives the length of the name plus one for
            // the "=". For example, "OU=Groups" holds "Groups" at index 3, so the name is "OU".
            var partsWithTypes = LdapDn.ExplodeDn(attr, false);
            var partsWithoutTypes = LdapDn.ExplodeDn(attr, true);
            for (int i = 0; i < partsWithTypes.Length; i++)
            {
                var partWithoutType = partsWithoutTypes[i];
                var attributeNameLength = partsWithTypes[i].IndexOf(partWithoutType, System.StringComparison.InvariantCulture);
                // Components whose value is not found, or that start with it, are skipped.
                if(attributeNameLength <= 0)
                    continue;
                var attributeName = partsWithTypes[i].Substring(0, attributeNameLength-1);
                yield return new KeyValuePair<string, string>(attributeName.ToLower(), partWithoutType);
            }
        }
    }
}
