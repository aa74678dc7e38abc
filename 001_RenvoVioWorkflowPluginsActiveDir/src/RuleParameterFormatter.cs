/*
 * Writes a group and its source into one text value and reads each part back with regular
 * expressions. Example: group Admins from source Main becomes "Group: Admins | Source: Main", and
 * GetGroupName and GetSourceName then return "Admins" and "Main". A value that does not match
 * returns an empty string.
 */
using System.Text.RegularExpressions;
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin
{
    internal static class RuleParameterFormatter
    {
        public static string ToParameterValue(ActiveDirectoryGroup group)
        {
            return $"Group: {group.Name} | Source: {group.SourceName}";
        }

        public static string GetSourceName(string value)
        {
            return _sourceRegex.Match(value).Groups["name"].Value;
        }

        public static string GetGroupName(string value)
        {
            return _nameRegex.Match(value).Groups["name"].Value;
        }

        private static readonly Regex _sourceRegex = new(@"\|\sSource:\s*(?'name'.*$)", RegexOptions.Compiled);
        
        private static readonly Regex _nameRegex = new(@"Group:\s*(?'name'.*)\s\|\sSource:", RegexOptions.Compiled);
    }
}
