/*
 * Describes where user entries live and how their group memberships are found, with defaults for
 * plain LDAP (inetOrgPerson) and for Active Directory (user). The factory methods build an
 * instance from the matching defaults and set LoadGroupMethod. The AD factories read the memberOf
 * attribute, while the LDAP ones use a group search. The defaults are immutable and are copied for
 * each instance, so editing one UsersSource does not affect others.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin
{
    public class UsersSource : IEntityConfig
    {
        public const string LDAPDefaultSearchFilter = "(objectClass=inetOrgPerson)";
        public const string LDAPDefaultCommonNameAttribute = "cn";
        public const string LDAPDefaultMemberOfAttribute = "memberOf";
        public static readonly ImmutableList<string> LDAPDefaultObjectClasses = ImmutableList.Create("inetOrgPerson", "person");
        public static readonly ImmutableList<string> LDAPDefaultAttributes = ImmutableList<string>.Empty;
        /// <summary>
        /// The only non-empty default initializer: for sn, the delegate returns its first argument,
        /// named name, and ignores the second.
        /// </summary>
        public static readonly ImmutableDictionary<string, AttributeInitializer> LDAPDefaultAttributeInitializers = 
            ImmutableDictionary<string, AttributeInitializer>.Empty.Add("sn", new AttributeInitializer((name, _) => name));

        /// <summary>
        /// Matches only entries that carry both the user and the person object class.
        /// </summary>
        public const string ADDefaultSearchFilter = "(&(objectClass=user)(objectClass=person))";
        public const string ADDefaultCommonNameAttribute = "cn";
        public const string ADDefaultMemberOfAttribute = "memberOf";

        public static readonly ImmutableList<string> ADDefaultObjectClasses = ImmutableList.Create("user", "person");
        public static readonly ImmutableList<string> ADDefaultAttributes = ImmutableList<string>.Empty;
        public static readonly ImmutableDictionary<string, AttributeInitializer> ADDefaultAttributeInitializers = ImmutableDictionary<string, AttributeInitializer>.Empty;

        public string SearchBaseDn { get; set; }
        public string CommonNameAttribute { get; set; }
        public string MemberOfAttribute { get; set; }
        public List<string> ObjectClasses { get; set; }
        public Dictionary<string, AttributeInitializer> AttributeInitializers { get; set; }
        public List<string> Attributes { get; set; }

        /// <summary>
        /// Values are fixed at 0 and 1, so UseMemberOfAttribute is also the default of an unset
        /// LoadGroupMethod.
        /// </summary>
        public enum LoadGroupType
        {
            UseMemberOfAttribute = 0,
            UseGroupSearch = 1
        }

        /// <summary>
        /// Not set by the constructor, so an instance created directly keeps UseMemberOfAttribute
        /// until it is assigned.
        /// </summary>
        public LoadGroupType LoadGroupMethod { get; set; }

        /// <summary>
        /// attributes and attributeInitializers may be omitted or null and then become empty
        /// collections; objectClasses is stored as given, null included.
        /// </summary>
        public UsersSource(string searchBaseDn, string commonNameAttribute, string memberofAttribute, List<string> objectClasses, List<string> attributes = null, Dictionary<string, AttributeInitializer> attributeInitializers = null)
        {
            SearchBaseDn = searchBaseDn;
            CommonNameAttribute = commonNameAttribute;
            MemberOfAttribute = memberofAttribute;
            ObjectClasses = objectClasses;
            Attributes = attributes ?? new List<string>();
            AttributeInitializers = attributeInitializers ?? new Dictionary<string, AttributeInitializer>();
        }

        public static UsersSource ADBaseDn(string baseDn)
        {
            // Example: "DC=example,DC=com" gives the search base "CN=Users,DC=example,DC=com".
            return ADUserDn($"CN=Users,{baseDn}");
        }

        public static UsersSource ADUserDn(string usersDn)
        {
            // The object initializer runs after the constructor, so LoadGroupMethod is set on a
            // fully built instance; AD users get their groups from memberOf.
            return new UsersSource(usersDn,
                ADDefaultCommonNameAttribute,
                ADDefaultMemberOfAttribute,
                ADDefaultObjectClasses.ToList(),
                ADDefaultAttributes.ToList(),
                ADDefaultAttributeInitializers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value))
            {
                LoadGroupMethod = LoadGroupType.UseMemberOfAttribute
            };
        }

        public static UsersSource LDAPBaseDn(string baseDn)
        {
            // Example: "dc=example,dc=com" gives the search base "ou=users,dc=example,dc=com".
            return LDAPUserDn($"ou=users,{baseDn}");
        }

        public static UsersSource LDAPUserDn(string usersDn)
        {
            // Copies the LDAP defaults, including the sn initializer, into new collections and
            // switches group loading to a group search.
            return new UsersSource(usersDn, 
                LDAPDefaultCommonNameAttribute,  
                LDAPDefaultMemberOfAttribute, 
                LDAPDefaultObjectClasses.ToList(), 
                LDAPDefaultAttributes.ToList(),
                LDAPDefaultAttributeInitializers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value))
            {
                LoadGroupMethod = LoadGroupType.UseGroupSearch
            };
        }

    }
}
