/*
 * Exposes a fixed set of Active Directory operations to the workflow runtime as named synchronous
 * actions and conditions. The constructor registers each handler under its scheme-visible name.
 * ExecuteAction and ExecuteCondition look a handler up by that name and invoke it. Each handler
 * reads its required values through GetStringParameter, gathers any optional attributes allowed by
 * the chosen source, and passes the result to the injected IActiveDirectoryMethods. The
 * asynchronous entry points are not implemented, and every name is reported as synchronous.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Plugins;
using RenvoVio.Workflow.Core.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers
{
    public class ActiveDirectoryActionProvider : IWorkflowActionProvider
    {
        private readonly IActiveDirectoryMethods _activeDirectoryMethods;

        public ActiveDirectoryActionProvider(IActiveDirectoryMethods activeDirectoryMethods)
        {
            _activeDirectoryMethods = activeDirectoryMethods;

            // Each handler is wrapped by WorkflowMethods.SyncAction so it fits the four-argument
            // delegate type stored in _syncActions. The keys are the exact names a scheme uses and
            // that GetActions reports. Dictionary.Add throws if the same name is registered twice.
            _syncActions.Add("ActiveDirectoryCreateUser", WorkflowMethods.SyncAction(ActiveDirectoryCreateUser));
            _syncActions.Add("ActiveDirectoryDeleteUser", WorkflowMethods.SyncAction(ActiveDirectoryDeleteUser));

            _syncActions.Add("ActiveDirectoryCreateGroup", WorkflowMethods.SyncAction(ActiveDirectoryCreateGroup));
            _syncActions.Add("ActiveDirectoryDeleteGroup", WorkflowMethods.SyncAction(ActiveDirectoryDeleteGroup));

            _syncActions.Add("ActiveDirectoryAddUserToGroup", WorkflowMethods.SyncAction(ActiveDirectoryAddUserToGroup));
            _syncActions.Add("ActiveDirectoryRemoveUserFromGroup", WorkflowMethods.SyncAction(ActiveDirectoryRemoveUserFromGroup));

            // Conditions return bool, so they live in a separate registry. The same nine names are
            // registered again in ActiveDirectoryDesignerParameterFormatProvider, so renaming one
            // here needs the matching change there.
            _syncConditions.Add("ActiveDirectoryIsUserInGroup", WorkflowMethods.SyncCondition(ActiveDirectoryIsUserInGroup));
            _syncConditions.Add("ActiveDirectoryIsUserExists", WorkflowMethods.SyncCondition(ActiveDirectoryIsUserExists));
            _syncConditions.Add("ActiveDirectoryIsGroupExists", WorkflowMethods.SyncCondition(ActiveDirectoryIsGroupExists));
        }

        /// <summary>
        /// The dictionary indexer is used without a prior check, so a name that was not registered
        /// in the constructor throws KeyNotFoundException rather than being ignored.
        /// </summary>
        public void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            _syncActions[name].Invoke(name, processInstance, runtime, actionParameter);
        }

        /// <summary>
        /// Only the synchronous path exists. IsActionAsync returns false for every name, which
        /// matches this method always throwing NotSupportedException.
        /// </summary>
        public Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Uses the same indexer lookup as ExecuteAction, so an unknown condition name throws
        /// instead of evaluating to false.
        /// </summary>
        public bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            return _syncConditions[name].Invoke(name, processInstance, runtime, actionParameter);
        }

        public Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reports false regardless of name or scheme, so every action here is declared
        /// synchronous.
        /// </summary>
        public bool IsActionAsync(string name, string schemeCode)
        {
            return false;
        }

        public bool IsConditionAsync(string name, string schemeCode)
        {
            return false;
        }

        /// <summary>
        /// Ignores schemeCode and namesSearchType, and returns a new list of all registered action
        /// names on each call.
        /// </summary>
        public List<string> GetActions(string schemeCode, NamesSearchType namesSearchType)
        {
            return _syncActions.Keys.ToList();
        }

        public List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType)
        {
            return _syncConditions.Keys.ToList();
        }

        /// <summary>
        /// Creates a user in the source named by the SourceName parameter. Any other parameter
        /// becomes an attribute only when three things hold: its key is not UserName or SourceName,
        /// its value is not blank, and its key is listed in that source's UsersSource.Attributes.
        /// For example, with {UserName: "jdoe", SourceName: "Main", mail: "j@x", title: " "} and
        /// Main listing mail and title, only mail is passed on, because the blank title is dropped.
        /// Keys the source does not list are skipped without an error.
        /// </summary>
        internal void ActiveDirectoryCreateUser(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var userName = GetUserNameParameter(parameters);
            var groupName = GetSourceNameParameter(parameters);
            var attributes = new Dictionary<string, string>();

            foreach (var parameter in parameters)
            {
                // The cheap key and value checks run first. GetSource is then called once for each
                // remaining candidate key, not once per method call.
                if (parameter.Key != "UserName" && parameter.Key != "SourceName" && !string.IsNullOrWhiteSpace(parameter.Value) && _activeDirectoryMethods.GetSource(groupName).UsersSource.Attributes.Contains(parameter.Key))
                {
                    attributes.Add(parameter.Key, parameter.Value);
                }
            }

            _activeDirectoryMethods.CreateUser(userName, groupName, attributes);
        }

        internal void ActiveDirectoryDeleteUser(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var userName = GetUserNameParameter(parameters);
            var groupName = GetSourceNameParameter(parameters);
            _activeDirectoryMethods.DeleteUser(userName, groupName);
        }

        /// <summary>
        /// UserNamesList goes through GetStringParameter, so an empty list throws. A non-empty list
        /// is split on commas and blank entries are removed, but the entries are not trimmed. For
        /// example, "alice,,bob" gives [alice, bob], while "alice, bob" keeps " bob" with its
        /// leading space.
        /// </summary>
        internal void ActiveDirectoryCreateGroup(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var groupName = GetGroupNameParameter(parameters);
            var sourceName = GetSourceNameParameter(parameters);
            var userNames = GetStringParameter(parameters, "UserNamesList").Split(',').Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            var attributes = new Dictionary<string, string>();

            foreach (var parameter in parameters)
            {
                // Uses the same filter as user creation, but checks GroupSource.Attributes. It
                // also excludes UserNamesList so the member list is never sent as an attribute.
                if (parameter.Key != "GroupName" && parameter.Key != "SourceName" && parameter.Key != "UserNamesList" && !string.IsNullOrWhiteSpace(parameter.Value) && _activeDirectoryMethods.GetSource(sourceName).GroupSource.Attributes.Contains(parameter.Key))
                {
                    attributes.Add(parameter.Key, parameter.Value);
                }
            }

            _activeDirectoryMethods.CreateGroup(groupName, sourceName, userNames, attributes);
        }

        internal void ActiveDirectoryDeleteGroup(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var groupName = GetGroupNameParameter(parameters);
            var sourceName = GetSourceNameParameter(parameters);
            _activeDirectoryMethods.DeleteGroup(groupName, sourceName);
        }

        /// <summary>
        /// Here GroupName holds both the group and its source in one value, the form
        /// RuleParameterFormatter.ToParameterValue produces for the designer dropdown.
        /// RuleParameterFormatter splits it back into its two parts before the call. No SourceName
        /// parameter is read.
        /// </summary>
        internal void ActiveDirectoryAddUserToGroup(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var userName = GetUserNameParameter(parameters);
            var groupNameParameter = GetGroupNameParameter(parameters);

            var groupName = RuleParameterFormatter.GetGroupName(groupNameParameter);
            var sourceName = RuleParameterFormatter.GetSourceName(groupNameParameter);
            _activeDirectoryMethods.AddUserToGroup(userName, groupName, sourceName);
        }

        /// <summary>
        /// Decodes the combined GroupName value the same way as ActiveDirectoryAddUserToGroup
        /// before removing the user.
        /// </summary>
        internal void ActiveDirectoryRemoveUserFromGroup(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var userName = GetUserNameParameter(parameters);
            var groupNameParameter = GetGroupNameParameter(parameters);

            var groupName = RuleParameterFormatter.GetGroupName(groupNameParameter);
            var sourceName = RuleParameterFormatter.GetSourceName(groupNameParameter);
            _activeDirectoryMethods.RemoveUserFromGroup(userName, groupName, sourceName);
        }

        /// <summary>
        /// Decodes the combined GroupName value the same way as the add and remove actions, and
        /// returns the membership answer unchanged.
        /// </summary>
        internal bool ActiveDirectoryIsUserInGroup(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var userName = GetUserNameParameter(parameters);
            var groupNameParameter = GetGroupNameParameter(parameters);
            var groupName = RuleParameterFormatter.GetGroupName(groupNameParameter);
            var sourceName = RuleParameterFormatter.GetSourceName(groupNameParameter);
            return _activeDirectoryMethods.IsUserInGroup(userName, groupName, sourceName);
        }

        /// <summary>
        /// A user that is not found gives false rather than an exception. A missing UserName or
        /// SourceName parameter still throws ArgumentException.
        /// </summary>
        internal bool ActiveDirectoryIsUserExists(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var userName = GetUserNameParameter(parameters);
            var sourceName = GetSourceNameParameter(parameters);
            return _activeDirectoryMethods.GetUserByName(userName, sourceName) != null;
        }

        /// <summary>
        /// Works like ActiveDirectoryIsUserExists. It reads a plain GroupName plus a separate
        /// SourceName, not the combined dropdown value.
        /// </summary>
        internal bool ActiveDirectoryIsGroupExists(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var groupName = GetGroupNameParameter(parameters);
            var sourceName = GetSourceNameParameter(parameters);
            return _activeDirectoryMethods.GetGroupByName(groupName, sourceName) != null;
        }

        private static string GetUserNameParameter(Dictionary<string, string> parameters)
        {
            return GetStringParameter(parameters, "UserName");
        }

        private static string GetGroupNameParameter(Dictionary<string, string> parameters)
        {
            return GetStringParameter(parameters, "GroupName");
        }

        private static string GetSourceNameParameter(Dictionary<string, string> parameters)
        {
            return GetStringParameter(parameters, "SourceName");
        }

        /// <summary>
        /// All required-parameter checks go through here. A missing key, a null value or an empty
        /// value throws ArgumentException naming the parameter. A whitespace-only value passes,
        /// because only IsNullOrEmpty is tested.
        /// </summary>
        private static string GetStringParameter(Dictionary<string, string> parameters, string parameterName)
        {
            if (!parameters.TryGetValue(parameterName, out string value) || string.IsNullOrEmpty(value))
            {
                throw new ArgumentException($"Parameter {parameterName} is required");
            }
            return value;
        }

        /// <summary>
        /// Filled once by the constructor. Field initializers run before the constructor body, so
        /// both dictionaries exist before the Add calls even though they are declared at the end of
        /// the class.
        /// </summary>
        private readonly Dictionary<string, Action<string, ProcessInstance, WorkflowRuntime, string>> _syncActions = new Dictionary<string, Action<string, ProcessInstance, WorkflowRuntime, string>>();
        private readonly Dictionary<string, Func<string, ProcessInstance, WorkflowRuntime, string, bool>> _syncConditions = new Dictionary<string, Func<string, ProcessInstance, WorkflowRuntime, string, bool>>();
    }
}
