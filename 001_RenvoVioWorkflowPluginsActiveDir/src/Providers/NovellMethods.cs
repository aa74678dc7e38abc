/*
 * Carries out the directory operations over the Novell LDAP client for a set of sources keyed by
 * name. Most public calls look up the source, open and bind a fresh connection for it, run
 * searches or writes, and dispose the connection on return. DNs are built from names by DnUtils; a
 * lookup turns a DN into a search filter by stripping the search base and escaping the value, then
 * searches the subtree under that base. Found entries become group or user models, and member or
 * membership links are followed one level, with the linked objects loaded without their own links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Novell.Directory.Ldap;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers
{
    public class NovellMethods : IActiveDirectoryMethods
    {
        private const string ObjectClassAttributeName = "objectclass";
        /// <summary>
        /// Source settings keyed by Name with the default, case-sensitive string comparer;
        /// GetSourceByName throws for any name not present.
        /// </summary>
        private readonly Dictionary<string, ActiveDirectorySource> _sources;

        /// <summary>
        /// source.Name must not be null, since the dictionary indexer rejects a null key.
        /// </summary>
        public NovellMethods(ActiveDirectorySource source)
        {
            _sources = new Dictionary<string, ActiveDirectorySource>
            {
                [source.Name] = source
            };
        }

        public NovellMethods(List<ActiveDirectorySource> sources)
        {
            // ToDictionary throws if two sources share a Name or a Name is null, so names must be
            // unique and set.
            _sources = sources.ToDictionary(s => s.Name, s => s);
        }

        public ActiveDirectoryGroup GetGroupByName(string name, string sourceName)
        {
            var source = GetSourceByName(sourceName);
            using var connection = GetLdapConnection(source);
            var groupDn = DnUtils.GetGroupDn(name, source);
            return GetGroupByDn(connection, groupDn, source);
        }

        /// <summary>
        /// With a source name, only that source is read and an unknown name throws. With null, the
        /// sources are read in turn, each over its own connection, and their groups are appended in
        /// dictionary order. No configured sources gives an empty list.
        /// </summary>
        public List<ActiveDirectoryGroup> GetAllGroups(string sourceName = null)
        {
            var groups = new List<ActiveDirectoryGroup>();
            if (sourceName != null)
            {
                var source = GetSourceByName(sourceName);
                using var connection = GetLdapConnection(source);
                groups = GetAllGroups(connection, source);
            }
            else
            {
                foreach (var source in _sources)
                {
                    // The using declaration is scoped to the loop body, so each source's
                    // connection is disposed before the next one is opened.
                    using var connection = GetLdapConnection(source.Value);
                    groups.AddRange(GetAllGroups(connection, source.Value));
                }

                return groups;
            }

            return groups;
        }


        /// <summary>
        /// Searches the whole subtree under the group base DN with the configured filter, 1000
        /// entries per page, and converts every entry with its members loaded. Each member DN costs
        /// one more search, so the cost grows with groups times members.
        /// </summary>
        private List<ActiveDirectoryGroup> GetAllGroups(LdapConnection connection, ActiveDirectorySource source)
        {
            var result = new List<ActiveDirectoryGroup>();
            var searchFilter = source.GroupSource.SearchFilter;
            var searchBaseDn = source.GroupSource.SearchBaseDn;
            // Read page by page, so a source holding more groups than the server's size limit is
            // read in full.
            var entries = connection.SearchUsingSimplePaging(entry => entry,
                new SearchOptions(searchBaseDn, LdapConnection.ScopeSub, searchFilter, null), 1000);
            // A single entry lacking the common-name attribute makes ConvertLdapEntryToGroup
            // throw, which fails the whole listing.
            foreach (LdapEntry entry in entries)
            {
                result.Add(ConvertLdapEntryToGroup(connection, entry, source));
            }

            return result;
        }

        /// <summary>
        /// Builds the attribute set in this order: object classes, caller attributes, initializer
        /// values, the DNs of requested users that exist, then the common name. It then adds the
        /// entry at the DN derived from the group name. usersNames must not be null. An empty list,
        /// or one naming no existing user, creates a group with no member attribute.
        /// </summary>
        public void CreateGroup(string groupName, string sourceName, List<string> usersNames, Dictionary<string, string> attributes = null)
        {
            var source = GetSourceByName(sourceName);

            var ldapAttributes = new LdapAttributeSet();
            ldapAttributes.Add(new LdapAttribute(ObjectClassAttributeName, source.GroupSource.ObjectClasses.ToArray()));

            if (attributes != null)
            {
                foreach (var attribute in attributes)
                {
                    ldapAttributes.Add(new LdapAttribute(attribute.Key, attribute.Value));
                }
            }

            foreach (var initializer in source.GroupSource.AttributeInitializers)
            {
                // Each initializer receives the group name and the source, and its result is
                // stored through ToString, so an initializer returning null throws here.
                ldapAttributes.Add(new LdapAttribute(initializer.Key, initializer.Value(groupName, source).ToString()));
            }

            var userNamesList = new List<string>();
            // This one connection serves every user existence check and the final add, and it is
            // disposed when the method returns.
            using var connection = GetLdapConnection(source);
            foreach (var userName in usersNames)
            {
                var userDn = DnUtils.GetUserDn(userName, source);
                // Each requested name costs one subtree search under the users base. Only names
                // that resolve contribute their DN.
                if (IsUserExists(connection, userDn, source))
                {
                    userNamesList.Add(userDn);
                }
            }

            // The member attribute is written only when at least one requested user exists.
            if (userNamesList.Count > 0)
            {
                ldapAttributes.Add(new LdapAttribute(source.GroupSource.MemberAttribute, userNamesList.ToArray()));
            }
            // Both this value and the entry's DN come from groupName, so the RDN and the
            // common-name attribute agree.
            ldapAttributes.Add(new LdapAttribute(source.GroupSource.CommonNameAttribute, groupName));

            var group = new LdapEntry(DnUtils.GetGroupDn(groupName, source), ldapAttributes);
            connection.Add(group);
        }

        /// <summary>
        /// Deleting a group that is not found does nothing: the existence search runs first, and
        /// Delete is called only on a hit.
        /// </summary>
        public void DeleteGroup(string groupName, string sourceName)
        {
            var source = GetSourceByName(sourceName);

            var groupDn = DnUtils.GetGroupDn(groupName, source);
            using var connection = GetLdapConnection(source);
            if (IsGroupExists(connection, groupDn, source))
            {
                connection.Delete(groupDn);
            }
        }

        public ActiveDirectoryUser GetUserByName(string username, string sourceName)
        {
            var source = GetSourceByName(sourceName);
            using var connection = GetLdapConnection(source);
            var userDn = DnUtils.GetUserDn(username, source);
            return GetUserByDn(connection, userDn, source);
        }

        /// <summary>
        /// Follows CreateGroup's attribute order: object classes, caller attributes, initializer
        /// values, then the common name. Nothing checks for an existing user first, so adding an
        /// existing DN fails inside connection.Add.
        /// </summary>
        public void CreateUser(string username, string sourceName, Dictionary<string, string> attributes = null)
        {
            var source = GetSourceByName(sourceName);

            var ldapAttributes = new LdapAttributeSet();
            ldapAttributes.Add(new LdapAttribute(ObjectClassAttributeName, source.UsersSource.ObjectClasses.ToArray()));

            if (attributes != null)
            {
                foreach (var attribute in attributes)
                {
                    ldapAttributes.Add(new LdapAttribute(attribute.Key, attribute.Value));
                }
            }

            foreach (var initializer in source.UsersSource.AttributeInitializers)
            {
                ldapAttributes.Add(new LdapAttribute(initializer.Key, initializer.Value(username, source).ToString()));
            }
            
            ldapAttributes.Add(new LdapAttribute(source.UsersSource.CommonNameAttribute, username));
            var user = new LdapEntry(DnUtils.GetUserDn(username, source), ldapAttributes);
            // The connection is opened only after the attribute set is built, so an initializer
            // that throws opens no connection.
            using var connection = GetLdapConnection(source);
            connection.Add(user);
        }

        /// <summary>
        /// A user that is not found is left alone. The search runs first, and Delete is called only
        /// when it returns an entry.
        /// </summary>
        public void DeleteUser(string username, string sourceName)
        {
            var source = GetSourceByName(sourceName);

            var userDn = DnUtils.GetUserDn(username, source);
            using var connection = GetLdapConnection(source);
            if (IsUserExists(connection, userDn, source))
            {
                connection.Delete(userDn);
            }
        }

        /// <summary>
        /// Returns quietly if either the user or the group cannot be found under its base.
        /// Otherwise it adds the user's DN as one more value of the group's member attribute,
        /// keeping the existing members.
        /// </summary>
        public void AddUserToGroup(string username, string groupName, string sourceName)
        {
            var source = GetSourceByName(sourceName);
            using var connection = GetLdapConnection(source);
            var userDn = DnUtils.GetUserDn(username, source);
            var groupDn = DnUtils.GetGroupDn(groupName, source);
            if (!IsUserExists(connection, userDn, source) || !IsGroupExists(connection, groupDn, source))
            {
                return;
            }

            var modification = new LdapModification(LdapModification.Add,
                new LdapAttribute(source.GroupSource.MemberAttribute, userDn));
            connection.Modify(groupDn, new[] { modification });
        }

        /// <summary>
        /// Uses the same existence checks as AddUserToGroup. A Delete modification that carries a
        /// value removes only that value, so other members stay in place.
        /// </summary>
        public void RemoveUserFromGroup(string username, string groupName, string sourceName)
        {
            var source = GetSourceByName(sourceName);
            using var connection = GetLdapConnection(source);
            var userDn = DnUtils.GetUserDn(username, source);
            var groupDn = DnUtils.GetGroupDn(groupName, source);
            if (!IsUserExists(connection, userDn, source) || !IsGroupExists(connection, groupDn, source))
            {
                return;
            }

            var modification = new LdapModification(LdapModification.Delete,
                new LdapAttribute(source.GroupSource.MemberAttribute, userDn));
            connection.Modify(groupDn, new[] { modification });
        }

        /// <summary>
        /// Matches by common name with a case-sensitive ==, not by DN, so "jsmith" does not match
        /// "JSmith". The group read opens its own connection and runs one search per member, and a
        /// missing group gives false.
        /// </summary>
        public bool IsUserInGroup(string username, string groupName, string sourceName)
        {
            var group = GetGroupByName(groupName, sourceName);
            return group != null && group.Users.Any(u => u.Name == username);
        }

        /// <summary>
        /// GetGroupByName opens a second connection for the group read, while this one is used to
        /// reload each member. Members inside the group come without groups, so each is looked up
        /// again by DN with its groups loaded. Members that no longer resolve are dropped.
        /// </summary>
        public List<ActiveDirectoryUser> GetAllUsersInGroup(string groupName, string sourceName)
        {
            var source = GetSourceByName(sourceName);
            using var connection = GetLdapConnection(source);
            var group = GetGroupByName(groupName, sourceName);
            if(group == null) return new List<ActiveDirectoryUser>();
            var result = new List<ActiveDirectoryUser>();
            foreach (var userDn in group.Users.Select(u => u.Dn))
            {
                // The DN passed here is the one rebuilt from the member's name, not the entry's
                // Path. The lookup strips the users base from it and searches on what is left.
                var user = GetUserByDn(connection, userDn, source);
                if(user != null)
                    result.Add(user);
            }

            return result;
        }

        /// <summary>
        /// Builds a new list on each call, so callers that add or remove items do not change the
        /// configured sources.
        /// </summary>
        public List<ActiveDirectorySource> GetSources()
        {
            return _sources.Values.ToList();
        }

        
        public ActiveDirectorySource GetSource(string name)
        {
            return GetSourceByName(name);
        }

        #region Private

        /// <summary>
        /// Throws a plain Exception naming the source when the name is unknown. A null name throws
        /// from TryGetValue instead.
        /// </summary>
        private ActiveDirectorySource GetSourceByName(string sourceName)
        {
            if (!_sources.TryGetValue(sourceName, out var source))
            {
                throw new Exception($"Source with name {sourceName} not found");
            }

            return source;
        }

        /// <summary>
        /// loadUsers is false when called from user conversion, so a user's groups come without
        /// member lists and the lookups stop after one level.
        /// </summary>
        private ActiveDirectoryGroup GetGroupByDn(LdapConnection connection, string dn, ActiveDirectorySource source,
            bool loadUsers = true)
        {
            var entry = GetGroupEntry(connection, dn, source);
            if (entry == null)
            {
                return null;
            }

            return ConvertLdapEntryToGroup(connection, entry, source, loadUsers);
        }

        private bool IsGroupExists(LdapConnection connection, string dn, ActiveDirectorySource source)
        {
            return GetGroupEntry(connection, dn, source) != null;
        }

        /// <summary>
        /// Turns the DN into a filter relative to the group base and returns the first subtree
        /// match, or null. For example, "CN=Admins,OU=Groups,DC=example,DC=com" with base
        /// "OU=Groups,DC=example,DC=com" becomes the filter "CN=Admins". That filter matches any
        /// entry with that RDN value anywhere under the base, not one exact DN. If the DN does not
        /// contain the base, everything after its first '=' becomes the filter value.
        /// </summary>
        private static LdapEntry GetGroupEntry(LdapConnection connection, string dn, ActiveDirectorySource source)
        {
            var groupsBaseDn = source.GroupSource.SearchBaseDn;
            var searchDn = EscapeFilterValue(RemoveBasePartFromDn(dn, groupsBaseDn));
            return connection
                .Search(groupsBaseDn, LdapConnection.ScopeSub, searchDn, null, false)
                .FirstOrDefault();
        }

        private ActiveDirectoryUser GetUserByDn(LdapConnection connection, string dn, ActiveDirectorySource source,
            bool loadGroups = true)
        {
            var entry = GetUserEntry(connection, dn, source);
            if (entry == null)
            {
                return null;
            }

            return ConvertLdapEntryToUser(connection, entry, source, loadGroups);
        }

        private bool IsUserExists(LdapConnection connection, string dn, ActiveDirectorySource source)
        {
            return GetUserEntry(connection, dn, source) != null;
        }

        /// <summary>
        /// Works like GetGroupEntry but searches the users base. A member or memberOf value that
        /// lies outside that base is therefore unlikely to match and comes back as null.
        /// </summary>
        private static LdapEntry GetUserEntry(LdapConnection connection, string dn, ActiveDirectorySource source)
        {
            var usersBaseDn = source.UsersSource.SearchBaseDn;
            var searchDn = EscapeFilterValue(RemoveBasePartFromDn(dn, usersBaseDn));
            return connection
                .Search(usersBaseDn, LdapConnection.ScopeSub, searchDn, null, false)
                .FirstOrDefault();
        }

        /// <summary>
        /// Removes every occurrence of the base, ignoring case, and then trims trailing spaces and
        /// commas. A DN equal to the base leaves an empty string, and indexing Length - 1 on it
        /// throws IndexOutOfRangeException.
        /// </summary>
        private static string RemoveBasePartFromDn(string dn, string baseDn)
        {
            var result = dn.Replace(baseDn, string.Empty, StringComparison.OrdinalIgnoreCase);
            while (result[result.Length - 1].Equals(' ') || result[result.Length - 1].Equals(','))
            {
                result = result.Remove(result.Length-1);
            }

            return result;
        }

        /// <summary>
        /// Keeps everything up to and including the first '=' as the attribute part and rewrites
        /// the rest as an LDAP filter value: *, (, ) and NUL become \2a, \28, \29 and \00. A string
        /// with no '=' is returned unchanged. Example: "CN=Sales\, East (old)" becomes "CN=Sales,
        /// East \28old\29", because the DN escape before the comma is dropped and the parentheses
        /// are hex-escaped.
        /// </summary>
        private static string EscapeFilterValue(string filter)
        {
            var separator = filter.IndexOf('=');
            if (separator < 0)
            {
                return filter;
            }

            var builder = new StringBuilder(filter.Substring(0, separator + 1));
            for (var i = separator + 1; i < filter.Length; i++)
            {
                var c = filter[i];
                switch (c)
                {
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    // A DN escape is turned into the matching filter form.
                    case '\\' when i + 2 < filter.Length && Uri.IsHexDigit(filter[i + 1]) && Uri.IsHexDigit(filter[i + 2]):
                        builder.Append(c); break;
                    // Any other DN escape, such as "\," or "\+", drops the backslash and keeps the
                    // character, hex-escaping it only where filter syntax needs it.
                    case '\\' when i + 1 < filter.Length:
                        i++;
                        builder.Append(filter[i] switch
                        {
                            '*' => "\\2a",
                            '(' => "\\28",
                            ')' => "\\29",
                            '\\' => "\\5c",
                            '\0' => "\\00",
                            _ => filter[i].ToString()
                        });
                        break;
                    // A backslash in the last position has nothing after it to escape, so it is
                    // written as the filter escape for a backslash.
                    case '\\': builder.Append("\\5c"); break;
                    default: builder.Append(c); break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Opens and binds a new connection with the source's own credentials on each call.
        /// SecureSocketLayer is set before Connect so that TLS applies from the start of the
        /// connection. The caller owns the returned connection and disposes it.
        /// </summary>
        private LdapConnection GetLdapConnection(ActiveDirectorySource source)
        {
            var connection = new LdapConnection();
            connection.SecureSocketLayer = source.IsSecureConnection;
            connection.Connect(source.Host, source.Port);
            connection.Bind(source.User, source.Password);
            return connection;
        }

        /// <summary>
        /// Throws if the entry lacks the configured common-name attribute. Only attributes listed
        /// in GroupSource.Attributes that are present on the entry are copied, each through
        /// StringValue, so a multi-valued attribute yields one value, and a name listed twice
        /// throws from Dictionary.Add. Dn is rebuilt from the name and Path keeps entry.Dn.
        /// </summary>
        private ActiveDirectoryGroup ConvertLdapEntryToGroup(LdapConnection connection, LdapEntry entry,
            ActiveDirectorySource source, bool loadUsers = true)
        {
            var groupSource = source.GroupSource;
            if (!entry.TryGetAttribute(groupSource.CommonNameAttribute, out var commonNameAttribute) ||
                commonNameAttribute == null)
            {
                throw new Exception($"Common name attribute {groupSource.CommonNameAttribute} not found");
            }

            var name = commonNameAttribute.StringValue;
            var attributes = new Dictionary<string, string>();
            foreach (var attributeName in groupSource.Attributes)
            {
                if (entry.TryGetAttribute(attributeName, out var attribute) && attribute != null)
                {
                    attributes.Add(attributeName, attribute.StringValue);
                }
            }

            var users = new List<ActiveDirectoryUser>();
            if (!loadUsers)
            {
                return new ActiveDirectoryGroup(name, DnUtils.GetDn(name, groupSource), entry.Dn, source.Name, users,
                    attributes);
            }

            // Each member DN is looked up as a user without groups, one search per value. Values
            // that do not resolve under the users base, such as nested groups, are skipped.
            if (entry.TryGetAttribute(source.GroupSource.MemberAttribute, out var usersAttribute) &&
                usersAttribute != null)
            {
                foreach (var dn in usersAttribute.StringValueArray)
                {
                    var user = GetUserByDn(connection, dn, source, false);

                    if (user != null)
                    {
                        users.Add(user);
                    }
                }
            }

            return new ActiveDirectoryGroup(name, DnUtils.GetDn(name, groupSource), entry.Dn, source.Name, users,
                attributes);
        }


        private ActiveDirectoryUser ConvertLdapEntryToUser(LdapConnection connection, LdapEntry entry,
            ActiveDirectorySource source, bool loadGroups)
        {
            var userSource = source.UsersSource;

            if (!entry.TryGetAttribute(userSource.CommonNameAttribute, out var commonNameAttribute) ||
                commonNameAttribute == null)
            {
                throw new Exception($"Common name attribute {userSource.CommonNameAttribute} not found");
            }

            var name = commonNameAttribute.StringValue;

            var attributes = new Dictionary<string, string>();
            foreach (var attributeName in userSource.Attributes)
            {
                if (entry.TryGetAttribute(attributeName, out var attribute) && attribute != null)
                {
                    attributes.Add(attributeName, attribute.StringValue);
                }
            }

            var groups = new List<ActiveDirectoryGroup>();

            if (!loadGroups)
            {
                return new ActiveDirectoryUser(name, DnUtils.GetDn(name, userSource), entry.Dn, groups, attributes);
            }

            // Any LoadGroupMethod other than these two cases leaves the group list empty.
            switch (userSource.LoadGroupMethod)
            {
                case UsersSource.LoadGroupType.UseMemberOfAttribute:
                    // With the memberOf attribute, each listed DN is looked up as a group without
                    // members, one search per value. DNs outside the group base are skipped.
                    if (entry.TryGetAttribute(userSource.MemberOfAttribute, out var membersAttribute) &&
                        membersAttribute != null)
                    {
                        foreach (var dn in membersAttribute.StringValueArray)
                        {
                            var group = GetGroupByDn(connection, dn, source, false);
                            if (group != null)
                            {
                                groups.Add(group);
                            }
                        }
                    }

                    break;
                case UsersSource.LoadGroupType.UseGroupSearch:
                    // Group search reads every group of the source, with all members, on this
                    // connection and keeps those listing this user by common name. The resulting
                    // groups carry full member lists, unlike those found through memberOf.
                    groups = GetUserGroups(connection, name, source);
                    break;
            }

            return new ActiveDirectoryUser(name, DnUtils.GetDn(name, userSource), entry.Dn, groups, attributes);
        }

        private List<ActiveDirectoryGroup> GetUserGroups(LdapConnection connection, string username,
            ActiveDirectorySource source)
        {
            return GetAllGroups(connection, source)
                .Where(group => group.Users.Any(u => u.Name == username)).ToList();
        }

        #endregion
    }
}
