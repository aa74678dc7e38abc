/*
 * Holds one directory user: common name, a DN rebuilt from that name, the entry's real DN in Path,
 * the user's groups and chosen attributes. Users listed inside a group are built without their own
 * groups, which keeps the user and group lookups from recursing.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models
{
    
    public class ActiveDirectoryUser
    {
        public string Name { get; }
        public string Dn { get; }
        public string Path { get; }
        public List<ActiveDirectoryGroup> Groups { get; }
        public Dictionary<string,string> Attributes { get; }
        
        
        internal ActiveDirectoryUser(string name, string dn, string path, List<ActiveDirectoryGroup> groups, Dictionary<string,string> attributes)
        {
            Name = name;
            Dn = dn;
            Path = path;
            Groups = groups;
            Attributes = attributes;
        }
    }
}
