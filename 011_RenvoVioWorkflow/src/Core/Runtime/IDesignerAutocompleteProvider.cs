using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Offers the designer values to complete what the user types.
    /// </summary>
    public interface IDesignerAutocompleteProvider
    {
        /// <summary>
        /// Suggestions for the value typed so far; an empty list, or null, when there are none.
        /// </summary>
        List<string> GetAutocompleteSuggestions(SuggestionCategory category, string value, string schemeCode);
    }
}
