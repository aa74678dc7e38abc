/*
 * Gathers types from the assemblies loaded in the current application domain into a dictionary
 * keyed by full name. This runs once, under a double-checked lock. The namespace exclusions must
 * be set before initialization, because they are applied only while the dictionary is filled.
 * Afterwards GetByFullName and GetAllTypes read that dictionary. Before initialization they find
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RenvoVio.Workflow.Core.TestTrace;

namespace RenvoVio.Workflow.Core.Runtime.CodeAutocomplete
{
    /// <summary>
    /// Classic type searcher for all available types in app domain
    /// </summary>
    public class TypeSearcher : ITypeSearcher
    {
        /// <summary>
        /// Namespace prefixes to leave out. It starts as the default list and can be replaced or
        /// extended only before initialization.
        /// </summary>
        private string[] _excludeNamespaces;
        private Dictionary<string, Type> _types = new Dictionary<string, Type>();
        private readonly object _initLocker = new object();

        /// <summary>
        /// Constructor with default types initialization
        /// </summary>
        public TypeSearcher()
        {
            _excludeNamespaces = GetDefaultExcludeNamespaces();
        }

        /// <summary>
        /// Returns a concrete type by full name
        /// </summary>
        public Type GetByFullName(string fullName)
        {
            // Returns null for an unknown name, and for every name until initialization has filled
            // the dictionary.
            if (!_types.ContainsKey(fullName))
            {
                return null;
            }

            return _types[fullName];
        }

        /// <inheritdoc />
        public void SetExcludeNamespaces(IEnumerable<string> excludeNamespaces)
        {
            AssertOnlyBeforeInit();
            // Replaces the whole list, defaults included.
            _excludeNamespaces = excludeNamespaces?.ToArray();
        }

        /// <inheritdoc />
        public void AddExcludeNamespaces(IEnumerable<string> excludeNamespaces)
        {
            AssertOnlyBeforeInit();
            if (excludeNamespaces == null || !excludeNamespaces.Any())
            {
                return;
            }

            // Appends to the current list, so the defaults stay in place. Null or empty input
            // returns early and leaves the list unchanged.
            _excludeNamespaces = _excludeNamespaces.Concat(excludeNamespaces).ToArray();
        }

        /// <inheritdoc />
        public bool Initialized { get; private set; }

        /// <inheritdoc />
        public void InitIfNotInitialized()
        {
            // Matches lowercased assembly names by substring, so "System.Net.Http" is kept through
            // "system.net". An assembly whose name is null or empty is skipped.
            bool AssembliesFilter(Assembly assembly)
            {
                var name = assembly?.GetName()?.Name?.ToLower();
                if (string.IsNullOrEmpty(name))
                {
                    return false;
                }

                return name.Contains("renvovio") ||
                       name.Contains("mscorlib") ||
                       name.Contains("system.runtime") ||
                       name.Contains("system.net") ||
                       name.Contains("netstandard") ||
                       name.Contains("system.private.corelib")||
                       name.Contains("system.collections");
            }

            // Once initialized, this check returns without taking the lock.
            if (Initialized)
            {
                return;
            }

            lock (_initLocker)
            {
                // Checked again inside the lock, because another thread may have finished
                // initializing while this one waited.
                if (Initialized)
                {
                    return;
                }

                TestTracer.Trace("TypeSearcher: Init: lock");
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();

                _types = new Dictionary<string, Type>();
                foreach (var assembly in assemblies.Where(AssembliesFilter))
                {
                    // Keeps named, non-nested types in System or RenvoVio namespaces whose names
                    // do not start with "<" or "_". Exclusion is by prefix, so "System.Runtime"
                    // also drops "System.Runtime.InteropServices". Grouping by full name keeps the
                    // first type of each name, so ToDictionary does not throw on a duplicate.
                    var currentTypes = assembly
                        .GetTypes()
                        .Where(t => t.FullName != "System.SR")
                        .Where(t => t.Namespace != null)
                        .Where(t => t.Namespace.StartsWith("System") || t.Namespace.StartsWith("RenvoVio"))
                        .Where(t => !t.Name.StartsWith("<") && !t.Name.StartsWith("_"))
                        .Where(t => !t.FullName.Contains("+"))
                        .Where(t => _excludeNamespaces.All(nmspc => !t.Namespace.StartsWith(nmspc)))
                        .GroupBy(t => t.FullName)
                        .Select(t => t.First())
                        .ToDictionary(x=>x.FullName, x=>x);

                    foreach (var kvp in currentTypes)
                    {
                        // When two assemblies have a type with the same full name, the assembly
                        // processed later wins.
                        _types[kvp.Key] = kvp.Value;
                    }
                }

                TestTracer.Trace("TypeSearcher: Init: lock end");
                // Set only after the dictionary is complete, so a caller that passes the unlocked
                // check sees the filled result.
                Initialized = true;
            }
        }

        /// <inheritdoc />
        public Type[] GetAllTypes()
        {
            // Returns a new array on each call.
            return _types.Select(x => x.Value).ToArray();
        }

        private string[] GetDefaultExcludeNamespaces()
        {
            return new[]
            {
                "System.Web.UI",
                "System.Deployment",
                "System.Media",
                "System.CodeDom",
                "System.Windows",
                "System.Security.Cryptography",
                "System.Runtime",
                "System.ComponentModel"
            };
        }

        private void AssertOnlyBeforeInit()
        {
            if (Initialized)
            {
                // Exclusions changed after initialization would never take effect, so the setters
                // refuse them.
                throw new InvalidOperationException("this method should be called only before initialize");
            }
        }
    }
}
