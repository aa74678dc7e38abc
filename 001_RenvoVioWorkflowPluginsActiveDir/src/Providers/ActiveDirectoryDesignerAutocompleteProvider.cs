/*
 * Offers designer autocomplete for a single case: code action parameters whose value is
 * "ActiveDirectoryGroup", the same string used as the rule name in ActiveDirectoryRuleProvider.
 */
using RenvoVio.Workflow.Core.Runtime;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers
{
    public class ActiveDirectoryDesignerAutocompleteProvider : IDesignerAutocompleteProvider
    {
        private readonly IActiveDirectoryMethods _activeDirectoryMethods;
        public ActiveDirectoryDesignerAutocompleteProvider(IActiveDirectoryMethods activeDirectoryMethods)
        {
            _activeDirectoryMethods = activeDirectoryMethods;
        }

        public List<string> GetAutocompleteSuggestions(SuggestionCategory category, string value, string schemeCode)
        {
            // Builds the suggestions from the result of GetAllGroups(null). Each group is encoded
            // with RuleParameterFormatter.ToParameterValue and sorted with the default string
            // comparer. Any other category or value gets an empty list.
            if (category == SuggestionCategory.CodeActionParameter && value == "ActiveDirectoryGroup")
            {
                return _activeDirectoryMethods
                    .GetAllGroups(null)
                    .Select(RuleParameterFormatter.ToParameterValue)
                    .OrderBy(g => g)
                    .ToList();
            }

            return new List<string>();
        }
    }
}
