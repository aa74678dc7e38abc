using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Runtime.CodeAutocomplete
{
    /// <summary>
    /// One source of code autocomplete items.
    /// </summary>
    public interface ICodeAutocompleter
    {
        /// <summary>
        /// Name of the autocompleter
        /// </summary>
        string AutocompleterName { get; }

        /// <summary>
        /// Whether the autocompleter is ready; Get is called only then.
        /// </summary>
        bool Initialized { get; }

        /// <summary>
        /// Gets the autocomplete items matching the pattern, under the given usings and variables.
        /// </summary>
        HashSet<AutocompleteItem> Get(string pattern, IEnumerable<string> usings, IEnumerable<AutocompleteVariable> variables);

        /// <summary>
        /// Prepares the autocompleter once.
        /// </summary>
        void InitIfNotInitialized();

        /// <summary>
        /// Adds the variables to the items offered.
        /// </summary>
        void AddVariables(IEnumerable<AutocompleteVariable> variables);
    }
}
