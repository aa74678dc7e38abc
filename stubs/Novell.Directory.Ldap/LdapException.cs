// A stand-in for Novell.Directory.Ldap's LdapException (package not served for net10.0): what the
// stand-in's connection throws when System.DirectoryServices.Protocols fails, so callers catch one
// type.
using System;

namespace Novell.Directory.Ldap
{
    public class LdapException : Exception
    {
        public LdapException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
