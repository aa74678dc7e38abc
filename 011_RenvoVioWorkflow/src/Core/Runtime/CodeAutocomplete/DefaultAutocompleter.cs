using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.TestTrace;
using static RenvoVio.Workflow.Core.Runtime.CodeAutocomplete.AutocompleteItem;

namespace RenvoVio.Workflow.Core.Runtime.CodeAutocomplete
{
    /// <summary>
    /// Default code autocomplete builder
    /// </summary>
    public class DefaultAutocompleter : ICodeAutocompleter
    {
        /// <summary>
        /// Name of the using autocompleter
        /// </summary>
        public static string DefaultAutocompleterName = "DefaultAutocompleter";

        /// <summary>
        /// Name of the autocompleter
        /// </summary>
        public string AutocompleterName => DefaultAutocompleterName;

        /// <summary>
        /// Initialized for autocompleter
        /// </summary>
        public bool Initialized { get; private set; }

        private readonly ITypeSearcher _typeSearcher;
        private readonly Action<Exception, string> _log;
        /// <summary>
        /// Null until InitIfNotInitialized succeeds; Get and AddVariables use it without a check,
        /// so they need initialization first.
        /// </summary>
        private AutocompleteItem _root;

        /// <summary>
        /// Constructor without type searcher. Uses default type searcher
        /// </summary>
        /// <param name="log">The log action.</param>
        public DefaultAutocompleter(Action<Exception, string> log):this(log, new TypeSearcher()) { }

        /// <summary>
        /// Guards both building the root and adding variables to it, so additions never race with
        /// initialization.
        /// </summary>
        private readonly object _rootChangeLock = new object();
        /// <summary>
        /// Constructor with type searcher
        /// </summary>
        /// <param name="log">The log action.</param>
        /// <param name="typeSearcher">Type searcher</param>
        public DefaultAutocompleter(Action<Exception, string> log, ITypeSearcher typeSearcher)
        {
            _log = log;
            _typeSearcher = typeSearcher;
        }

        /// <summary>
        /// Gets the specified autocomplete items by pattern and using
        /// </summary>
        /// <param name="pattern">Pattern for search</param>
        /// <param name="usings">Using, that's needed for compiled code</param>
        public HashSet<AutocompleteItem> Get(string pattern, IEnumerable<string> usings, IEnumerable<AutocompleteVariable> variables)
        {
            // Reads the root without taking the lock, so a Get may run while AddVariables is
            // changing the tree.
            return _root.Get(pattern, usings, variables);
        }

        /// <summary>
        /// Inits the instance
        /// </summary>
        public void InitIfNotInitialized()
        {
            if (Initialized)
            {
                return;
            }

            lock (_rootChangeLock)
            {
                TestTracer.Trace("DefaultAutocompleter: Init: lock");
                // The first check ran outside the lock; another thread may have finished
                // initialization while this one waited.
                if (Initialized)//second check for thread safety
                {
                    TestTracer.Trace("DefaultAutocompleter: Init: lock end");
                    return;
                }

                _typeSearcher.InitIfNotInitialized();
                TestTracer.Trace("DefaultAutocompleter: Init: type searcher init");
                // If the type searcher or root building throws, Initialized stays false and a
                // later call tries again.
                _root = MakeRootWithTypes(_log, _typeSearcher);
                TestTracer.Trace("DefaultAutocompleter: Init: lock end");
                // Set last, after the root is assigned, so the unlocked check above only sees true
                // once the root is ready.
                Initialized = true;
            }
        }

        /// <summary>
        /// Adds the variables.
        /// </summary>
        /// <param name="variables">The variables.</param>
        public void AddVariables(IEnumerable<AutocompleteVariable> variables)
        {
            lock (_rootChangeLock)
            {
                TestTracer.Trace("DefaultAutocompleter: AddVariables: lock");
                _root.AddVariablesIfNotExists(variables);
                TestTracer.Trace("DefaultAutocompleter: AddVariables: lock end");
            }
        }
    }
}
