using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Runtime.CodeAutocomplete
{
    /// <summary>
    /// Finds the types that code autocompletion offers.
    /// </summary>
    public interface ITypeSearcher
    {
        /// <summary>
        /// Returns a concrete type by full name, or null when it is not known.
        /// </summary>
        Type GetByFullName(string fullName);

        /// <summary>
        /// Replaces the namespaces left out of the search; allowed only before initialization.
        /// </summary>
        void SetExcludeNamespaces(IEnumerable<string> excludeNamespaces);

        /// <summary>
        /// Adds namespaces to leave out of the search; allowed only before initialization.
        /// </summary>
        void AddExcludeNamespaces(IEnumerable<string> excludeNamespaces);

        /// <summary>
        /// Whether the types have been collected.
        /// </summary>
        bool Initialized { get; }

        /// <summary>
        /// Collects the types once.
        /// </summary>
        void InitIfNotInitialized();

        /// <summary>
        /// Every type found.
        /// </summary>
        Type[] GetAllTypes();
    }
}
