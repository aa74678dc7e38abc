/*
 * Builds distinguished names for users and groups from a source's naming attribute and search
 * base, escaping the name so it can be used as an RDN value; the provider uses this for every
 * lookup and for the RDN of each new entry.
 */
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models;
using System.Text;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers
{
    internal static class DnUtils
    {
        internal static string GetUserDn(string username, ActiveDirectorySource source)
        {
            return GetDn(username, source.UsersSource);
        }

        internal static string GetGroupDn(string groupName, ActiveDirectorySource source)
        {
            return GetDn(groupName, source.GroupSource);
        }

        internal static string GetDn(string name, IEntityConfig config)
        {
            // Example: with cn and ou=Groups,dc=example, the name A,B gives cn=A\,B,
            // ou=Groups,dc=example; a space follows the comma.
            return $"{config.CommonNameAttribute}={EscapeRdnValue(name)}, {config.SearchBaseDn}";
        }

        internal static string EscapeRdnValue(string value)
        {
            // A null or empty value is returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value;

            var sb = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                // NUL becomes \00; the listed special characters, a leading space or #, and a
                // trailing space each get a backslash, so " #a,b " becomes "\ #a\,b\ ".
                if (c == '\0')
                    sb.Append("\\00");
                else if (c == ',' || c == '+' || c == '"' || c == '\\' || c == '<' || c == '>' || c == ';' || c == '='
                         || (i == 0 && (c == ' ' || c == '#'))
                         || (i == value.Length - 1 && c == ' '))
                    sb.Append('\\').Append(c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
