// A stand-in for Novell.Directory.Ldap's LdapEntry (package not served for net10.0): a
// distinguished name with its attributes.
using System.Collections.Generic;

namespace Novell.Directory.Ldap
{
    public class LdapEntry
    {
        private readonly LdapAttributeSet _attributes;

        public LdapEntry(string dn, LdapAttributeSet attrs)
        {
            Dn = dn;
            _attributes = attrs ?? new LdapAttributeSet();
        }

        public string Dn { get; }

        /// <summary>
        /// Throws KeyNotFoundException when the entry has no attribute of that name.
        /// </summary>
        public LdapAttribute GetAttribute(string attrName)
        {
            if (!_attributes.TryGetAttribute(attrName, out var attribute))
                throw new KeyNotFoundException($"Attribute {attrName} not found in {Dn}");

            return attribute;
        }

        public LdapAttributeSet GetAttributeSet()
        {
            return _attributes;
        }
    }
}
