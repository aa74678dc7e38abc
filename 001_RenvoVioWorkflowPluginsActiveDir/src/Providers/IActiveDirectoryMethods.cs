/*
 * Declares the directory operations on named sources: reading, creating and deleting groups and
 * users, changing and checking group membership, and listing the configured sources. Every method
 * but GetSources takes a source name. In NovellMethods, GetAllGroups reads a null source name as
 * every source.
 */
using System.Collections.Generic;
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Models;


namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers
{
    public interface IActiveDirectoryMethods
    {
        ActiveDirectoryGroup GetGroupByName(string name,string sourceName);
        List<ActiveDirectoryGroup> GetAllGroups(string sourceName = null);
        /// <summary>
        /// In NovellMethods, names in usersNames that match no existing user are left out of the
        /// new group rather than failing the call.
        /// </summary>
        void CreateGroup(string groupName, string sourceName, List<string> usersNames, Dictionary<string, string> attributes = null);
        void DeleteGroup(string groupName, string sourceName);

        ActiveDirectoryUser GetUserByName(string username, string sourceName);
        void CreateUser(string username, string sourceName, Dictionary<string, string> attributes = null);
        void DeleteUser(string username, string sourceName);

        void AddUserToGroup(string username, string groupName, string sourceName);
        void RemoveUserFromGroup(string username, string groupName, string sourceName);
        bool IsUserInGroup(string username, string groupName, string sourceName);
        List<ActiveDirectoryUser> GetAllUsersInGroup(string groupName, string sourceName);
        List<ActiveDirectorySource> GetSources();
        ActiveDirectorySource GetSource(string name);
    }
}
