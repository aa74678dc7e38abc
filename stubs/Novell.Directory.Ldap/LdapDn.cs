// A stand-in for Novell.Directory.Ldap's LdapDn (package not served for net10.0): splitting a
// distinguished name into its relative names.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Novell.Directory.Ldap
{
    public static class LdapDn
    {
        /// <summary>
        /// The relative names of the DN, leftmost first: "cn=admins,dc=corp" gives "cn=admins" and
        /// "dc=corp", or with noTypes "admins" and "corp". Values are kept as written (escapes
        /// included), so each untyped part can be found inside its typed part.
        /// </summary>
        public static string[] ExplodeDn(string dn, bool noTypes)
        {
            if (string.IsNullOrWhiteSpace(dn))
                return new string[0];

            return Split(dn, ',')
                .Select(rdn => string.Join("+", Split(rdn, '+').Select(ava =>
                {
                    var divider = ava.IndexOf('=');
                    if (divider < 0)
                        return ava;

                    var value = ava.Substring(divider + 1).Trim();
                    return noTypes ? value : ava.Substring(0, divider).Trim() + "=" + value;
                })))
                .ToArray();
        }

        /// <summary>
        /// Separators that are escaped with a backslash or stand inside quotes do not split.
        /// </summary>
        private static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    current.Append(c).Append(text[++i]);
                    continue;
                }

                if (c == '"')
                    quoted = !quoted;

                if (c == separator && !quoted)
                {
                    parts.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            parts.Add(current.ToString().Trim());
            return parts;
        }
    }
}
