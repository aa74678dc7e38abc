/*
 * Describes, for the workflow designer, the parameters each Active Directory action and condition
 * expects. The names and keys match those that ActiveDirectoryActionProvider reads. The
 * constructor maps each action and condition name to a builder method. GetFormat picks the map by
 * CodeActionType and calls that builder. Builders assemble definitions from shared helpers,
 * querying IActiveDirectoryMethods for the current sources and groups on each call, so dropdowns
 * and attribute fields reflect the directory at request time.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Plugins;
using RenvoVio.Workflow.Core.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers
{
    public class ActiveDirectoryDesignerParameterFormatProvider : IDesignerParameterFormatProvider
    {
        private readonly IActiveDirectoryMethods _activeDirectoryMethods;
        /// <summary>
        /// Actions and conditions are kept in separate maps because GetFormat selects by
        /// CodeActionType. A name registered only as a condition gets no fields when requested as
        /// an action.
        /// </summary>
        private readonly Dictionary<string, Func<string, List<CodeActionParameterDefinition>>> _actionsFormat = new Dictionary<string, Func<string, List<CodeActionParameterDefinition>>>();
        private readonly Dictionary<string, Func<string, List<CodeActionParameterDefinition>>> _conditionsFormat = new Dictionary<string, Func<string, List<CodeActionParameterDefinition>>>();

        public ActiveDirectoryDesignerParameterFormatProvider(IActiveDirectoryMethods activeDirectoryMethods)
        {
            _activeDirectoryMethods = activeDirectoryMethods;

            _actionsFormat.Add("ActiveDirectoryCreateUser", WorkflowMethods.GetFormat(CreateUserFormat));
            _actionsFormat.Add("ActiveDirectoryDeleteUser", WorkflowMethods.GetFormat(UserAndSourceFormat));

            _actionsFormat.Add("ActiveDirectoryCreateGroup", WorkflowMethods.GetFormat(CreateGroupFormat));
            _actionsFormat.Add("ActiveDirectoryDeleteGroup", WorkflowMethods.GetFormat(GroupAndSourceFormat));

            _actionsFormat.Add("ActiveDirectoryAddUserToGroup", WorkflowMethods.GetFormat(UserAndGroupFormat));
            _actionsFormat.Add("ActiveDirectoryRemoveUserFromGroup", WorkflowMethods.GetFormat(UserAndGroupFormat));

            _conditionsFormat.Add("ActiveDirectoryIsUserInGroup", WorkflowMethods.GetFormat(UserAndGroupFormat));
            _conditionsFormat.Add("ActiveDirectoryIsUserExists", WorkflowMethods.GetFormat(UserAndSourceFormat));
            _conditionsFormat.Add("ActiveDirectoryIsGroupExists", WorkflowMethods.GetFormat(GroupAndSourceFormat));
        }

        /// <summary>
        /// Returns an empty list for an unknown name or a type mismatch rather than throwing.
        /// </summary>
        public List<CodeActionParameterDefinition> GetFormat(CodeActionType type, string name, string schemeCode)
        {
            if (type == CodeActionType.Action && _actionsFormat.TryGetValue(name, out var actionFormat))
                return actionFormat(name);

            if (type == CodeActionType.Condition && _conditionsFormat.TryGetValue(name, out var conditionFormat))
                return conditionFormat(name);

            return new List<CodeActionParameterDefinition>();
        }

        /// <summary>
        /// GetSources is fetched once and shared, so the source dropdown and the attribute fields
        /// are built from the same snapshot.
        /// </summary>
        private List<CodeActionParameterDefinition> CreateUserFormat()
        {
            var parameters = new List<CodeActionParameterDefinition>();
            AddUserName(parameters);
            var sources = _activeDirectoryMethods.GetSources();
            AddSourcesDropdown(parameters, sources);
            // Attribute fields use each field's attribute key as its Name.
            // ActiveDirectoryCreateUser accepts exactly such keys when the chosen source lists
            // them.
            AddAttributes(parameters, sources, (source) => source.UsersSource.Attributes);
            return parameters;
        }

        private List<CodeActionParameterDefinition> UserAndSourceFormat()
        {
            var parameters = new List<CodeActionParameterDefinition>();
            AddUserName(parameters);
            AddSourcesDropdown(parameters, _activeDirectoryMethods.GetSources());
            return parameters;
        }

        private List<CodeActionParameterDefinition> CreateGroupFormat()
        {
            var parameters = new List<CodeActionParameterDefinition>();
            AddGroupName(parameters);
            var sources = _activeDirectoryMethods.GetSources();
            AddSourcesDropdown(parameters, sources);
            // Marked required to match ActiveDirectoryCreateGroup, which throws when UserNamesList
            // is missing or empty.
            AddUserNamesList(parameters);
            AddAttributes(parameters, sources, (source) => source.GroupSource.Attributes);
            return parameters;
        }

        private List<CodeActionParameterDefinition> GroupAndSourceFormat()
        {
            var parameters = new List<CodeActionParameterDefinition>();
            AddGroupName(parameters);
            AddSourcesDropdown(parameters, _activeDirectoryMethods.GetSources());
            return parameters;
        }

        /// <summary>
        /// Has no separate SourceName field. The GroupName dropdown values already carry the
        /// source, and the add, remove and membership handlers decode it from that single value.
        /// </summary>
        private List<CodeActionParameterDefinition> UserAndGroupFormat()
        {
            var parameters = new List<CodeActionParameterDefinition>();
            AddUserName(parameters);
            AddGroupAndSourcesDropdown(parameters);
            return parameters;
        }

        private static void AddGroupName(List<CodeActionParameterDefinition> parameters)
        {
            parameters.Add(new CodeActionParameterDefinition
            {
                Title = "Group name",
                Name = "GroupName",
                Type = ParameterType.Text,
                IsRequired = true
            });
        }

        private static void AddUserName(List<CodeActionParameterDefinition> parameters)
        {
            parameters.Add(new CodeActionParameterDefinition
            {
                Title = "User name",
                Name = "UserName",
                Type = ParameterType.Text,
                IsRequired = true
            });
        }

        /// <summary>
        /// Builds one dropdown entry per source name, in the order GetSources returns them.
        /// </summary>
        private static void AddSourcesDropdown(List<CodeActionParameterDefinition> parameters, List<ActiveDirectorySource> activeDirectorySources)
        {
            parameters.Add(
              new CodeActionParameterDefinition
              {
                  Title = "Source name",
                  Name = "SourceName",
                  Type = ParameterType.Dropdown,
                  IsRequired = true,
                  DropdownValues = activeDirectorySources.Select(s => new DropdownValue(s.Name))
                      .ToList()
              });
        }

        /// <summary>
        /// Each dropdown value is encoded with RuleParameterFormatter.ToParameterValue and sorted
        /// by Value. This is the same encoding the autocomplete provider offers and that the action
        /// and rule providers decode.
        /// </summary>
        private void AddGroupAndSourcesDropdown(List<CodeActionParameterDefinition> parameters)
        {
            var groups = _activeDirectoryMethods.GetAllGroups(null)
                .Select(g => new DropdownValue(RuleParameterFormatter.ToParameterValue(g)))
                .OrderBy(g => g.Value)
                .ToList();

            parameters.Add(new CodeActionParameterDefinition
            {
                Title = "Group name",
                Name = "GroupName",
                Type = ParameterType.Dropdown,
                DropdownValues = groups,
                IsRequired = true
            });
        }

        private static void AddUserNamesList(List<CodeActionParameterDefinition> parameters)
        {
            parameters.Add(new CodeActionParameterDefinition
            {
                Title = "Users names list(separated by comma)",
                Name = "UserNamesList",
                Type = ParameterType.Text,
                IsRequired = true
            });
        }

        /// <summary>
        /// Groups attributes across sources so each attribute appears as one optional text field,
        /// titled with the sources that define it. For example, source A lists [mail, title] and
        /// source B lists [mail]. mail belongs to both sources, so its title is "mail". title
        /// belongs only to A, so its title is "title (A)".
        /// </summary>
        private static void AddAttributes(List<CodeActionParameterDefinition> parameters, List<ActiveDirectorySource> activeDirectorySources, Func<ActiveDirectorySource, List<string>> attributesGetter)
        {
            var attributeSources = new Dictionary<string, List<string>>();
            foreach (var source in activeDirectorySources)
            {
                foreach (var attr in attributesGetter(source))
                {
                    if (!attributeSources.ContainsKey(attr))
                        attributeSources.Add(attr, new List<string>());

                    attributeSources[attr].Add(source.Name);
                }
            }

            foreach (var attr in attributeSources)
            {
                // The plain title is used only when the number of sources listing this attribute
                // equals the total number of sources.
                var allSourcesList = attr.Value.Count == activeDirectorySources.Count;
                parameters.Add(new CodeActionParameterDefinition
                {
                    Title = allSourcesList ? attr.Key : $"{attr.Key} ({string.Join(",", attr.Value)})",
                    Name = attr.Key,
                    Type = ParameterType.Text,
                    IsRequired = false
                });
            }
        }
    }
}
