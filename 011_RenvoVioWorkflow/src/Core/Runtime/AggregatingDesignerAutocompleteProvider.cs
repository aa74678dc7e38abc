/*
 * Merges autocomplete suggestions from every provider registered for a scheme into one list,
 * newest registration first. Providers that return null or an empty list are skipped. Duplicates
 * are kept, and with no providers the result is an empty list.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class AggregatingDesignerAutocompleteProvider : BaseAggregatingProvider<IDesignerAutocompleteProvider>,
        IDesignerAutocompleteProvider
    {
        public List<string> GetAutocompleteSuggestions(SuggestionCategory category, string value, string schemeCode)
        {
            var result = new List<string>();
            var designerAutocompleteProviders = GetOrderedProviders(schemeCode);
            foreach (var provider in designerAutocompleteProviders)
            {
                var suggestions = provider.GetAutocompleteSuggestions(category, value, schemeCode);
                if (suggestions != null && suggestions.Count > 0)
                    result.AddRange(suggestions);
            }

            return result;
        }
    }
}
