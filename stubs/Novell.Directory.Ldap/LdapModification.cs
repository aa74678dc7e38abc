// A stand-in for Novell.Directory.Ldap's LdapModification (package not served for net10.0): one
// change to an attribute of an entry.
namespace Novell.Directory.Ldap
{
    public class LdapModification
    {
        // Same numbers as the LDAP protocol's modify operations.
        public const int Add = 0;
        public const int Delete = 1;

        public LdapModification(int op, LdapAttribute attr)
        {
            Op = op;
            Attribute = attr;
        }

        public int Op { get; }

        public LdapAttribute Attribute { get; }
    }
}
