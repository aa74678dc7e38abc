using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Runtime.CodeAutocomplete
{
    /// <summary>
    /// Joins the code autocompleters of a runtime.
    /// </summary>
    public interface ICodeAutocompleteProvider
    {
        /// <summary>
        /// Starts initializing the autocompleters in the background.
        /// </summary>
        void RunInitTask();

        /// <summary>
        /// Initializes every autocompleter that is not yet initialized.
        /// </summary>
        void InitCodeAutocomletersThatNoInitialized();

        /// <summary>
        /// Adds code autocompleters.
        /// </summary>
        void RegisterCodeAutocompleters(params ICodeAutocompleter[] completers);

        /// <summary>
        /// Adds the variables to the default autocompleter, if there is one.
        /// </summary>
        void AddVariablesToDefaultCompleterIfEnable(IEnumerable<AutocompleteVariable> variables);

        /// <summary>
        /// Adds a variable to the default autocompleter, if there is one.
        /// </summary>
        void AddVariablesToDefaultCompleterIfEnable(string varName, Type varType);

        /// <summary>
        /// Gets the items of every initialized autocompleter matching the pattern.
        /// </summary>
        HashSet<AutocompleteItem> Get(string pattern, IEnumerable<string> usings, IEnumerable<AutocompleteVariable> variables);
    }
}
