// A stand-in for Novell.Directory.Ldap's LdapAttribute (package not served for net10.0): a named
// attribute with its string values.
using System.Collections.Generic;
using System.Linq;

namespace Novell.Directory.Ldap
{
    public class LdapAttribute
    {
        private readonly List<string> _values;

        public LdapAttribute(string attrName, string attrString)
        {
            Name = attrName;
            _values = new List<string> { attrString };
        }

        public LdapAttribute(string attrName, string[] attrStrings)
        {
            Name = attrName;
            _values = attrStrings.ToList();
        }

        public string Name { get; }

        /// <summary>
        /// The first value, or null when the attribute has none.
        /// </summary>
        public string StringValue => _values.Count > 0 ? _values[0] : null;

        public string[] StringValueArray => _values.ToArray();

        internal void AddValues(IEnumerable<string> values)
        {
            _values.AddRange(values);
        }
    }
}
