/*
 * Adds a try-style attribute lookup for LDAP entries, turning the KeyNotFoundException that
 * GetAttribute raises for a missing attribute into a false result with a null value.
 */
using Novell.Directory.Ldap;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers
{
    public static class NovellExtensions
    {
        public static bool TryGetAttribute(this LdapEntry entry, string attributeName, out LdapAttribute value)
        {
            try
            {
                value = entry.GetAttribute(attributeName);
                return true;
            }
            catch (KeyNotFoundException)
            {
                value = null;
                return false;
            }
        }
    }
}
