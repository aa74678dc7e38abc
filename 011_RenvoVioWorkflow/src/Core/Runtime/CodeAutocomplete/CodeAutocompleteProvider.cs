using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.TestTrace;

namespace RenvoVio.Workflow.Core.Runtime.CodeAutocomplete
{
    /// <summary>
    /// Class contains work with code autocompleters
    /// </summary>
    public class CodeAutocompleteProvider : ICodeAutocompleteProvider
    {
        /// <summary>
        /// Code autocompleters
        /// </summary>
        protected IEnumerable<ICodeAutocompleter> _autocompleters;
        /// <summary>
        /// Logger getter
        /// </summary>
        protected readonly Func<ILogger> _getLogger;
        /// <summary>
        /// Log action
        /// </summary>
        protected Action<Exception, string> Log => (e, message) => {
            // The trace runs even when no logger getter was given, so every logged failure still
            // leaves a trace entry.
            TestTracer.Trace("was error " + message);
            // Both the getter and the logger it returns may be null; in that case the error is
            // dropped silently.
            _getLogger?.Invoke()?.Error(e, message);
        };

        /// <summary>
        /// Stores state of linq parallel parametr
        /// </summary>
        protected readonly bool _allowParallel;

        /// <summary>
        /// Constructor with logger initialization
        /// </summary>
        /// <param name="getLogger">The getter of the logger function.</param>
        /// <param name="allowParallel">Allow to use parallel</param>
        /// <param name="autocompleters">Autocompleters for work</param>
        public CodeAutocompleteProvider(
            Func<ILogger> getLogger,
            bool allowParallel = true,
            bool supressAutoAddDefaultAutocompleter = false,
            params ICodeAutocompleter[] autocompleters)
        {
            _getLogger = getLogger;
            _allowParallel = allowParallel;

            // A null params array is replaced by an empty one so the checks below and the parallel
            // wrapping never see null.
            if (autocompleters == null)
            {
                autocompleters = new ICodeAutocompleter[0];
                TestTracer.Trace("CodeAutocompleteProvider: ctor: fill null autocompleters");
            }

            if (!supressAutoAddDefaultAutocompleter)
            {
                // The check compares exact types, so a subclass of DefaultAutocompleter passed in
                // does not stop a second, plain default one from being added.
                if (autocompleters.All(x => x.GetType()!=typeof(DefaultAutocompleter)))
                {
                    TestTracer.Trace("CodeAutocompleteProvider: ctor: add default autocompleter");
                    // The default autocompleter always goes last, after any caller-supplied ones,
                    // and it logs through this provider's Log.
                    autocompleters = autocompleters.Concat(new[] { new DefaultAutocompleter(Log) }).ToArray();
                }
            }
            // When parallel is allowed the stored sequence is a PLINQ query, so later foreach
            // loops over it may run in any order.
            var result = UseParallelOption(allowParallel, autocompleters);
            _autocompleters = result;
        }

        /// <summary>
        /// Constructor with default concrete autocompleter initialization
        /// </summary>
        /// <param name="logger">The getter of the logger function.</param>
        public CodeAutocompleteProvider(Func<ILogger> logger):this(logger, true) { }

        /// <summary>
        /// Constructor with additional autocompleters besides the default one
        /// </summary>
        /// <param name="logger">The getter of the logger function.</param>
        /// <param name="autocompleters">Autocompleters for work</param>
        public CodeAutocompleteProvider(Func<ILogger> logger, params ICodeAutocompleter[] autocompleters) : this(logger, true, false, autocompleters)
        {
        
        }

        /// <summary>
        /// Run init in another task
        /// </summary>
        public virtual void RunInitTask()
        {
            // Fire and forget: the task is not returned or awaited, so callers cannot tell when
            // initialization ends and Get skips autocompleters until then.
            Task.Run(() =>
            {
                try
                {
                    InitCodeAutocomletersThatNoInitialized();
                }
                catch (Exception e)
                {
                    Log(e, nameof(RunInitTask));
                }
            });
        }

        /// <summary>
        /// Inits all autocompleters that not initialized
        /// </summary>
        public virtual void InitCodeAutocomletersThatNoInitialized()
        {
            // One failing autocompleter is logged and skipped so the rest still get initialized.
            foreach (var autocompleter in _autocompleters)
            {
                TestTracer.Trace("CodeAutocompleteProvider: Init: autocompleter " + autocompleter.AutocompleterName);
                try
                {
                    autocompleter.InitIfNotInitialized();
                }
                catch (Exception e)
                {
                    Log(e, autocompleter.AutocompleterName);
                }
               
            }
        }

        /// <summary>
        /// Registers a code autocompleter
        /// </summary>
        /// <param name="completers">Code autocompleter</param>
        public virtual void RegisterCodeAutocompleters(params ICodeAutocompleter[] completers)
        {
            // A null array is ignored; an empty array still rewraps the sequence.
            if (completers == null)
            {
                return;
            }

            // Concat is lazy and is rewrapped on every call, so each registration adds another
            // layer over the previous sequence instead of building a fresh array.
            _autocompleters = UseParallelOption(_allowParallel, _autocompleters.Concat(completers));
            TestTracer.Trace("AddCodeAutocompleters: completers added");
        }

        /// <summary>
        /// Adds the variables to default autocompleter (if it exists and enabled).
        /// </summary>
        /// <param name="variables">The variables.</param>
        public virtual void AddVariablesToDefaultCompleterIfEnable(IEnumerable<AutocompleteVariable> variables)
        {
            // SingleOrDefault throws if more than one autocompleter reports the default name; such
            // an exception is not caught here.
            var ac = _autocompleters.SingleOrDefault(x => x.AutocompleterName == DefaultAutocompleter.DefaultAutocompleterName);
            if (ac == null)
            {
                return;
            }

            // Initializing first ensures the root exists before variables are added to it, even if
            // RunInitTask has not finished.
            ac.InitIfNotInitialized();
            ac.AddVariables(variables);
        }

        /// <summary>
        /// Adds the variables to default autocompleter (if it exists and enabled).
        /// </summary>
        /// <param name="varName">Name of the variable.</param>
        /// <param name="varType">Type of the variable.</param>
        public virtual void AddVariablesToDefaultCompleterIfEnable(string varName, Type varType)
        {
            // varType must not be null; only its full name is kept.
            AddVariablesToDefaultCompleterIfEnable(new[] { new AutocompleteVariable { Name = varName, Type = varType.FullName } });
        }

        /// <summary>
        /// Gets the specified autocomplete items by pattern and using
        /// </summary>
        /// <param name="pattern">Pattern for search</param>
        /// <param name="usings">Using, that's needed for compiled code</param>
        public virtual HashSet<AutocompleteItem> Get(string pattern, IEnumerable<string> usings, IEnumerable<AutocompleteVariable> variables)
        {
            var result = new List<AutocompleteItem>();
            foreach (var autocompleter in _autocompleters)
            {
                // Uninitialized autocompleters are skipped rather than initialized here, so
                // results stay empty until init has run.
                if (autocompleter.Initialized)
                {
                    try
                    {
                        result.AddRange(autocompleter.Get(pattern, usings, variables));
                    }
                    catch (Exception e)
                    {
                        Log(e, autocompleter.AutocompleterName);
                    }
                }
            }

            // The HashSet removes items returned by more than one autocompleter, using
            // AutocompleteItem equality.
            return new HashSet<AutocompleteItem>(result);
        }

        /// <summary>
        /// Get enumerable with parallel option or not
        /// </summary>
        /// <param name="autocompleters">Code autocompleters</param>
        /// <returns></returns>
        protected virtual IEnumerable<ICodeAutocompleter> UseParallelOption(bool allowParallel, IEnumerable<ICodeAutocompleter> autocompleters)
        {
            var autocompletersParallel = autocompleters.AsEnumerable();
            if (allowParallel)
            {
                TestTracer.Trace("CodeAutocompleteProvider: UseParallelOption: allowParallel");
                // Only the sequence is wrapped; the work is done when a caller enumerates it.
                autocompletersParallel = autocompleters.AsParallel();
            }
            return autocompletersParallel;
        }
    }
}
