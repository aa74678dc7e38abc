using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Suggests nothing: every value gets an empty list. Stands in for a switched-off provider.
    /// </summary>
    public sealed class EmptyDesignerAutocompleteProvider : IDesignerAutocompleteProvider
    {
        public static EmptyDesignerAutocompleteProvider Value { get; } = new EmptyDesignerAutocompleteProvider();

        private EmptyDesignerAutocompleteProvider()
        {
        }

        public List<string> GetAutocompleteSuggestions(SuggestionCategory category, string value, string schemeCode)
        {
            return new List<string>();
        }
    }
}
