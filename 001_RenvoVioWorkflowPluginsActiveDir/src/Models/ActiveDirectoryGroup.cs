/*
 * Holds one directory group as read from a source: its common name, the source name, its member
 * users and a chosen set of attributes.
 */
using System.Collections.Generic;


namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models
{
    public sealed class ActiveDirectoryGroup
    {
        public string Name { get; set; }
        /// <summary>
        /// Rebuilt from the name through DnUtils.GetDn, so it can differ from Path, which
        /// NovellMethods fills with the entry's actual DN.
        /// </summary>
        public string Dn { get; }
        public string Path { get; }
        public string SourceName { get; }

        public List<ActiveDirectoryUser> Users { get; set; }
        public Dictionary<string, string> Attributes { get; set; }

        internal ActiveDirectoryGroup(string name, string dn, string path, string sourceName, List<ActiveDirectoryUser> users, Dictionary<string, string> attributes)
        {
            Name = name;
            Dn = dn;
            Path = path;
            SourceName = sourceName;
            Users = users;
            Attributes = attributes;
        }
    }
}
