// A stand-in for Novell.Directory.Ldap's LdapAttributeSet (package not served for net10.0): the
// attributes of one entry, by name.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Novell.Directory.Ldap
{
    public class LdapAttributeSet : IEnumerable<LdapAttribute>
    {
        // Attribute names are case-insensitive in LDAP.
        private readonly Dictionary<string, LdapAttribute> _attributes =
            new Dictionary<string, LdapAttribute>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An attribute whose name is already in the set adds its values to that attribute, so
        /// objectclass added once per class becomes one attribute with every class.
        /// </summary>
        public bool Add(LdapAttribute attribute)
        {
            if (_attributes.TryGetValue(attribute.Name, out var existing))
            {
                existing.AddValues(attribute.StringValueArray);
                return false;
            }

            _attributes.Add(attribute.Name, attribute);
            return true;
        }

        internal bool TryGetAttribute(string attrName, out LdapAttribute attribute)
        {
            return _attributes.TryGetValue(attrName, out attribute);
        }

        public IEnumerator<LdapAttribute> GetEnumerator()
        {
            return _attributes.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
