/*
 * Provides directory operations over System.DirectoryServices for one or more named sources:
 * reading, creating and deleting users and groups, and changing membership. Each public call looks
 * up a source by name, builds a DN with DnUtils, and opens a short-lived DirectoryEntry bound with
 * that source's host, port and credentials. Reads go through GetGroupByDn and GetUserByDn, which
 * check that the entry exists and then convert it to a model. A group loads its members, and a
 * user loads its groups, only one level deep, so the two converters call each other without
 * looping. The only shared state is the source dictionary, which is set at construction.
 */
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers
{
    public class DirectoryServicesMethods : IActiveDirectoryMethods
    {
        /// <summary>
        /// Keyed by each source's Name and filled only by the constructors.
        /// </summary>
        private readonly Dictionary<string, ActiveDirectorySource> _sources;

        public DirectoryServicesMethods(ActiveDirectorySource source)
        {
            _sources = new Dictionary<string, ActiveDirectorySource> { { source.Name, source } };
        }

        public DirectoryServicesMethods(List<ActiveDirectorySource> sources)
        {
            // ToDictionary throws ArgumentException when two sources share a Name, and
            // ArgumentNullException when a Name is null.
            _sources = sources.ToDictionary(s => s.Name, s => s);
        }

        public ActiveDirectoryGroup GetGroupByName(string name, string sourceName)
        {
            var source = GetSourceByName(sourceName);
            var groupDn = DnUtils.GetGroupDn(name, source);
            return GetGroupByDn(groupDn, source);
        }

        public List<ActiveDirectoryGroup> GetAllGroups(string sourceName = null)
        {
            // A null name gathers groups from every source in dictionary order, each with its
            // members loaded, by calling the private per-source overload.
            if (sourceName == null)
            {
                var all = new List<ActiveDirectoryGroup>();
                foreach (var sourcePair in _sources)
                {
                    all.AddRange(GetAllGroups(sourcePair.Value));
                }
                return all;
            }

            // Unlike GetSourceByName, the indexer throws KeyNotFoundException for an unknown name.
            var source = _sources[sourceName];
            return GetAllGroups(source);
        }

        private List<ActiveDirectoryGroup> GetAllGroups(ActiveDirectorySource source)
        {
            var all = new List<ActiveDirectoryGroup>();
            using (var baseEntry = GetDirectoryEntry(source.GroupSource.SearchBaseDn, source))
            {
                // A nonzero PageSize makes the searcher request paged results, so every match
                // comes back in pages of up to 1000 rather than stopping at the server's size
                // limit.
                using (var searcher = new DirectorySearcher(baseEntry)
                {
                    Filter = source.GroupSource.SearchFilter,
                    PageSize = 1000,
                })
                using (var groupResults = searcher.FindAll())
                {

                foreach (SearchResult result in groupResults)
                {
                    // Each hit is converted with its members loaded, so each member adds one more
                    // bind.
                    all.Add(ConvertDirectoryEntryToGroup(result.GetDirectoryEntry(), source));
                }
                }
                return all;
            }
        }

        public void CreateGroup(string groupName, string sourceName, List<string> usersNames, Dictionary<string, string> attributes = null)
        {
            var source = GetSourceByName(sourceName);

            using (var basesDirectoryEntry = GetDirectoryEntry(source.GroupSource.SearchBaseDn, source))
            {
                // The entry is created with the first configured class; First throws if
                // ObjectClasses is empty.
                var firstClass = source.GroupSource.ObjectClasses.First();
                // The RDN is the configured naming attribute plus the escaped name; for example,
                // "Smith, J" becomes cn=Smith\, J when the attribute is cn.
                using (var directoryEntry = basesDirectoryEntry.Children.Add($"{source.GroupSource.CommonNameAttribute}={DnUtils.EscapeRdnValue(groupName)}", firstClass))
                {
                    foreach (var username in usersNames)
                    {
                        var userDn = DnUtils.GetUserDn(username, source);
                        using (var userEntry = GetDirectoryEntry(userDn, source))
                        {
                            // A name whose DN does not bind is skipped without error, so the group
                            // is still created when none of the listed users exist.
                            if (DirectoryEntryExists(userEntry))
                            {
                                directoryEntry.Properties[source.GroupSource.MemberAttribute].Add(userDn);
                            }
                        }
                    }

                    if (attributes != null)
                    {
                        foreach (var attr in attributes)
                        {
                            // Each extra attribute is appended as one value after the members; a
                            // key that already holds values, such as the member attribute, gets
                            // another value added.
                            directoryEntry.Properties[attr.Key].Add(attr.Value);
                        }
                    }

                    if (source.GroupSource.ObjectClasses.Count > 1)
                    {
                        directoryEntry.CommitChanges(); //If we set objectclasses more than 1-st case we have to save with the first object class. New we can add other object classes
                        foreach (var objectClass in source.GroupSource.ObjectClasses.Where(c => c != firstClass))
                        {
                            directoryEntry.Properties["objectClass"].Add(objectClass);
                        }
                    }

                    // With one class, this commit writes the whole entry; with several, it writes
                    // only the classes added after the first commit.
                    directoryEntry.CommitChanges();
                }
            }
        }

        public void DeleteGroup(string groupName, string sourceName)
        {
            var source = GetSourceByName(sourceName);

            using (var directoryEntry = GetDirectoryEntry(DnUtils.GetGroupDn(groupName, source), source))
            {
                if (DirectoryEntryExists(directoryEntry))
                {
                    // Deletion goes through the parent container's Children; a missing group is
                    // ignored without error.
                    directoryEntry.Parent.Children.Remove(directoryEntry);
                }
            }
        }

        public ActiveDirectoryUser GetUserByName(string username, string sourceName)
        {
            var source = GetSourceByName(sourceName);
            var userDn = DnUtils.GetUserDn(username, source);
            return GetUserByDn(userDn, source);
        }

        public void CreateUser(string username, string sourceName, Dictionary<string, string> attributes = null)
        {
            var source = GetSourceByName(sourceName);
            
            using (var basesDirectoryEntry = GetDirectoryEntry(source.UsersSource.SearchBaseDn, source))
            {
                var firstClass = source.UsersSource.ObjectClasses.First();
                using (var directoryEntry = basesDirectoryEntry.Children.Add($"{source.UsersSource.CommonNameAttribute}={DnUtils.EscapeRdnValue(username)}", firstClass))
                {
                    foreach (var attr in source.UsersSource.AttributeInitializers)
                    {
                        // Each initializer is a function of the user name and the source; its
                        // result is added under its key before the caller's attributes.
                        directoryEntry.Properties[attr.Key].Add(attr.Value(username, source));
                    }

                    if (attributes != null)
                    {
                        foreach (var attr in attributes)
                        {
                            directoryEntry.Properties[attr.Key].Add(attr.Value);
                        }
                    }

                    if (source.UsersSource.ObjectClasses.Count > 1)
                    {
                        directoryEntry.CommitChanges(); //If we set objectclasses more than 1-st case we have to save with the first object class. New we can add other object classes
                        foreach (var objectClass in source.UsersSource.ObjectClasses.Where(c=>c != firstClass))
                        {
                            directoryEntry.Properties["objectClass"].Add(objectClass);
                        }
                    }

                    directoryEntry.CommitChanges();
                }
            }
        }

        public void DeleteUser(string username, string sourceName)
        {
            var source = GetSourceByName(sourceName);

            using (var directoryEntry = GetDirectoryEntry(DnUtils.GetUserDn(username, source), source))
            {
                if (DirectoryEntryExists(directoryEntry))
                {
                    // A missing user is ignored without error, as in DeleteGroup.
                    directoryEntry.Parent.Children.Remove(directoryEntry);
                }
            }
        }

        public void AddUserToGroup(string username, string groupName, string sourceName)
        {
            var source = GetSourceByName(sourceName);

            using(var groupEntry = GetDirectoryEntry(DnUtils.GetGroupDn(groupName, source), source))
            using(var userEntry = GetDirectoryEntry(DnUtils.GetUserDn(username, source), source))
            {
                // A missing group or missing user makes the call return without changing anything
                // or raising an error.
                if (!DirectoryEntryExists(groupEntry) || !DirectoryEntryExists(userEntry))
                    return;

                // The member value is the DN rebuilt from the name and the configured user base,
                // not a value read from the user entry.
                groupEntry.Properties[source.GroupSource.MemberAttribute].Add(DnUtils.GetUserDn(username, source));
                groupEntry.CommitChanges();
            }
        }

        public void RemoveUserFromGroup(string username, string groupName, string sourceName)
        {
            var source = GetSourceByName(sourceName);

            using (var groupEntry = GetDirectoryEntry(DnUtils.GetGroupDn(groupName, source), source))
            using (var userEntry = GetDirectoryEntry(DnUtils.GetUserDn(username, source), source))
            {
                if (!DirectoryEntryExists(groupEntry) || !DirectoryEntryExists(userEntry))
                    return;

                groupEntry.Properties[source.GroupSource.MemberAttribute].Remove(DnUtils.GetUserDn(username, source));
                groupEntry.CommitChanges();
            }
        }

        public bool IsUserInGroup(string username, string groupName, string sourceName)
        {
            // This loads the whole group and binds every member, without their groups, before
            // checking.
            var group = GetGroupByName(groupName, sourceName);
            if (group == null)
                return false;

            // Matching is an exact, case-sensitive comparison of the members' common names.
            return group.Users.Any(u => u.Name == username);
        }

        public List<ActiveDirectoryUser> GetAllUsersInGroup(string groupName, string sourceName)
        {
            var source = GetSourceByName(sourceName);
            var group = GetGroupByDn(DnUtils.GetGroupDn(groupName, source), source);
            if (group == null)
                return new List<ActiveDirectoryUser>();

            var users = new List<ActiveDirectoryUser>();
            // Members are loaded first without their groups; each is then read again by its Dn so
            // that the returned users carry their groups, and members that no longer bind are
            // dropped.
            foreach (var groupDn in group.Users.Select(u => u.Dn))
            {
                var user = GetUserByDn(groupDn, source);
                if (user != null)
                    users.Add(user);
            }

            return users;
        }

        public List<ActiveDirectorySource> GetSources()
        {
            return _sources.Values.ToList();
        }

        public ActiveDirectorySource GetSource(string name)
        {
            return GetSourceByName(name);
        }

        private ActiveDirectorySource GetSourceByName(string sourceName)
        {
            // An unconfigured name throws a plain Exception that names it; a null name throws
            // ArgumentNullException from TryGetValue.
            if (!_sources.TryGetValue(sourceName, out var source))
                throw new Exception($"Source with name {sourceName} not found");

            return source;
        }

        //Internal methods

        private ActiveDirectoryGroup GetGroupByDn(string dn, ActiveDirectorySource source, bool loadUsers = true)
        {
            // The user converter passes loadUsers false, so loading a user's groups does not also
            // load those groups' members.
            using (var directoryEntry = GetDirectoryEntry(dn, source))
            {
                if (!DirectoryEntryExists(directoryEntry))
                    return null;

                return ConvertDirectoryEntryToGroup(directoryEntry, source, loadUsers);
            }
        }

        private ActiveDirectoryUser GetUserByDn(string dn, ActiveDirectorySource source, bool loadGroups = true)
        {
            // The group converter passes loadGroups false, which ends the group-user-group chain
            // after one level.
            using (var directoryEntry = GetDirectoryEntry(dn, source))
            {
                if (!DirectoryEntryExists(directoryEntry))
                    return null;

                return ConvertDirectoryEntryToUser(directoryEntry, source, loadGroups);
            }
        }

        private DirectoryEntry GetDirectoryEntry(string dn, ActiveDirectorySource source)
        {
            return new DirectoryEntry($@"LDAP://{source.Host}:{source.Port}/{dn}", source.User, source.Password,
                    source.IsSecureConnection
                        ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer
                        : AuthenticationTypes.ServerBind); //512
        }

        private ActiveDirectoryUser ConvertDirectoryEntryToUser(DirectoryEntry entry, ActiveDirectorySource source, bool loadGroups)
        {
            // Only the first value of the naming attribute is used; a missing or null value gives
            // an empty name.
            var ucn = entry.Properties[source.UsersSource.CommonNameAttribute].Count > 0
                ? entry.Properties[source.UsersSource.CommonNameAttribute][0]?.ToString() ?? string.Empty
                : string.Empty;

            var properties = new Dictionary<string, string>();

            foreach (string propertyName in source.UsersSource.Attributes)
            {
                var value =
                    entry.Properties[propertyName].Count > 0
                        ? entry.Properties[propertyName][0]?.ToString() ?? string.Empty
                        : string.Empty;
                // Missing and empty values are left out, so every key present has a value; a name
                // listed twice in Attributes makes Add throw.
                if (!string.IsNullOrEmpty(value))
                {
                    properties.Add(propertyName, value);
                }
            }

            var groups = new List<ActiveDirectoryGroup>();

            if (loadGroups)
            {
                switch (source.UsersSource.LoadGroupMethod)
                {
                    case UsersSource.LoadGroupType.UseMemberOfAttribute:
                        // Each memberOf value is read as a group DN without members, and DNs that
                        // no longer bind are skipped.
                        foreach (string groupDn in entry.Properties[source.UsersSource.MemberOfAttribute])
                        {
                            var group = GetGroupByDn(groupDn, source, false);
                            if (group != null)
                                groups.Add(group);
                        }
                        break;
                    case UsersSource.LoadGroupType.UseGroupSearch:
                        // Search mode scans every group in the source with members loaded and
                        // keeps those with a member whose name equals ucn, which costs one bind
                        // per member of every group.
                        groups = GetUserGroups(ucn, source);
                        break;
                }
            }

            // Dn is rebuilt from the common name and the configured user base, while Path keeps
            // the LDAP path the entry was actually bound with.
            return new ActiveDirectoryUser(ucn, DnUtils.GetDn(ucn, source.UsersSource), entry.Path, groups, properties);
        }
        private ActiveDirectoryGroup ConvertDirectoryEntryToGroup(DirectoryEntry entry, ActiveDirectorySource source, bool loadUsers = true)
        {
            var ugn = entry.Properties[source.GroupSource.CommonNameAttribute].Count > 0
                ? entry.Properties[source.GroupSource.CommonNameAttribute][0]?.ToString() ?? string.Empty
                : string.Empty;

            var properties = new Dictionary<string, string>();

            foreach (string propertyName in source.GroupSource.Attributes)
            {
                var value =
                    entry.Properties[propertyName].Count > 0
                        ? entry.Properties[propertyName][0]?.ToString() ?? string.Empty
                        : string.Empty;
                if (!string.IsNullOrEmpty(value))
                {
                    properties.Add(propertyName, value);
                }
            }

            var users = new List<ActiveDirectoryUser>();
            if (loadUsers)
            {
                // Member values are read as DNs, and each one is bound without its groups; a
                // member DN that does not bind is dropped.
                foreach (string userDn in entry.Properties[source.GroupSource.MemberAttribute])
                {
                    var user = GetUserByDn(userDn, source, false);
                    if (user != null)
                        users.Add(user);
                }
            }

            // As with users, Dn comes from the name and the configured group base; the source name
            // is recorded so that groups merged from several sources can still be told apart.
            return new ActiveDirectoryGroup(ugn, DnUtils.GetDn(ugn, source.GroupSource), entry.Path, source.Name, users, properties);
        }

        private bool DirectoryEntryExists(DirectoryEntry entry)
        {
            try
            {
                // Reading Parent forces the lazily bound entry to contact the server; any
                // DirectoryServicesCOMException, whatever its cause, is taken to mean the entry is
                // absent.
                var tmpEntry = entry.Parent;
                return true;
            }
            catch (DirectoryServicesCOMException )
            {
                return false;
            }
        }

        private List<ActiveDirectoryGroup> GetUserGroups(string username, ActiveDirectorySource source)
        {
            var groups = new List<ActiveDirectoryGroup>();

            foreach (var group in GetAllGroups(source))
            {
                // Groups keep the order in which GetAllGroups returned them.
                if (group.Users.Any(u => u.Name == username))
                {
                    groups.Add(group);
                }
            }

            return groups;
        }
    }
}
