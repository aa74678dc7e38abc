/*
 * Describes where and how group entries are searched. It keeps one default set for plain LDAP
 * servers, based on groupOfNames, and one for Active Directory, based on group. The factory
 * methods build a GroupSource from the matching defaults, and the base-DN variants first prefix a
 * container to the given DN. The shared defaults are immutable and are copied into new mutable
 * collections for each instance.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin
{
    public class GroupSource : IEntityConfig
    {
        public const string LDAPDefaultSearchFilter = "(objectClass=groupOfNames)";
        public const string LDAPDefaultCommonNameAttribute = "cn";
        public const string LDAPDefaultMemberAttribute = "member";
        /// <summary>
        /// Immutable, so the shared defaults cannot be altered through an instance; the factories
        /// copy them with ToList and ToDictionary.
        /// </summary>
        public static readonly ImmutableList<string> LDAPDefaultObjectClasses = ImmutableList.Create("groupOfNames");
        public static readonly ImmutableList<string> LDAPDefaultAttributes = ImmutableList<string>.Empty;
        public static readonly ImmutableDictionary<string, AttributeInitializer> LDAPDefaultAttributeInitializers = ImmutableDictionary<string, AttributeInitializer>.Empty;

        public const string ADDefaultSearchFilter = "(objectClass=group)";
        public const string ADDefaultCommonNameAttribute = "cn";
        public const string ADDefaultMemberAttribute = "member";
        public static readonly ImmutableList<string> ADDefaultObjectClasses = ImmutableList.Create("group");
        public static readonly ImmutableList<string> ADDefaultAttributes = ImmutableList<string>.Empty;
        public static readonly ImmutableDictionary<string, AttributeInitializer> ADDefaultAttributeInitializers = ImmutableDictionary<string, AttributeInitializer>.Empty;

        public string SearchBaseDn { get; set; }
        public string SearchFilter { get; set; }
        public string CommonNameAttribute { get; set; }
        public string MemberAttribute { get; set; }
        public List<string> ObjectClasses { get; set; }
        public List<string> Attributes { get; set; }
        public Dictionary<string, AttributeInitializer> AttributeInitializers { get; set; }

        /// <summary>
        /// Attributes and AttributeInitializers fall back to empty collections when null, but
        /// ObjectClasses and the string settings are stored as given, null included.
        /// </summary>
        public GroupSource(string searchBaseDn, string searchFilter, string commonNameAttribute, string memberAttribute, List<string> objectClass, 
           List<string> attributes, Dictionary<string, AttributeInitializer> attributeInitializers)
        {
           SearchBaseDn = searchBaseDn;
           SearchFilter = searchFilter;
           CommonNameAttribute = commonNameAttribute;
           MemberAttribute = memberAttribute;
           ObjectClasses = objectClass;
           Attributes = attributes ?? new List<string>();
           AttributeInitializers = attributeInitializers ?? new Dictionary<string, AttributeInitializer>();
        }

        public static GroupSource ADBaseDn(string baseDn)
        {
            // Example: baseDn "DC=example,DC=com" gives the search base
            // "CN=Builtin,DC=example,DC=com".
            return ADGroupDn($"CN=Builtin,{baseDn}");
        }

        public static GroupSource ADGroupDn(string groupDn)
        {
            // Each call gets its own copies of the default list and dictionary, so changing
            // ObjectClasses on one GroupSource leaves other instances and the defaults untouched.
            return new GroupSource(groupDn,
               ADDefaultSearchFilter,
               ADDefaultCommonNameAttribute,
               ADDefaultMemberAttribute,
               ADDefaultObjectClasses.ToList(),
               ADDefaultAttributes.ToList(),
               ADDefaultAttributeInitializers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
        }

        public static GroupSource LDAPBaseDn(string baseDn)
        {
            // Example: "dc=example,dc=com" becomes the search base "ou=roles,dc=example,dc=com".
            return LDAPGroupDn($"ou=roles,{baseDn}");
        }

        public static GroupSource LDAPGroupDn(string groupDn)
        {
            // Same shape as ADGroupDn but with the groupOfNames filter and object class, again
            // copied into fresh collections.
            return new GroupSource(groupDn,
               LDAPDefaultSearchFilter,
               LDAPDefaultCommonNameAttribute,
               LDAPDefaultMemberAttribute,
               LDAPDefaultObjectClasses.ToList(),
               LDAPDefaultAttributes.ToList(),
               LDAPDefaultAttributeInitializers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
        }
    }
}
