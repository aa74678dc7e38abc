// The parameter engine (Model/ProcessInstanceParametersProcessor.cs) calls these helpers unqualified.
global using static RenvoVio.Workflow.Core.Runtime.ParameterResolverProcessor.ParameterNameResolver;

using System;

namespace RenvoVio.Workflow.Core.Runtime.ParameterResolverProcessor
{
    /// <summary>
    /// Parses parameter names that address a part of a parameter value with a dotted path, e.g.
    /// "Customer.Address.City" is the path "Address.City" inside the parameter "Customer".
    /// </summary>
    internal static class ParameterNameResolver
    {
        private const char PathSeparator = '.';

        /// <summary>
        /// Splits at the first dot. "Customer.Address.City" gives ("Customer", "Address.City",
        /// true); "Customer" gives ("Customer", null, false); "Customer." gives ("Customer", "",
        /// true), so callers can reject an empty path.
        /// </summary>
        public static (string parameterName, string parameterPath, bool containsPath) SplitParameterName(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            var separatorIndex = name.IndexOf(PathSeparator);
            if (separatorIndex < 0)
                return (name, null, false);

            return (name.Substring(0, separatorIndex), name.Substring(separatorIndex + 1), true);
        }

        /// <summary>
        /// Returns the last segment of a dotted path: "Address.City" gives "City", "City" gives
        /// "City". A null or empty path is returned as is.
        /// </summary>
        public static string GetLastFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            var separatorIndex = path.LastIndexOf(PathSeparator);
            return separatorIndex < 0 ? path : path.Substring(separatorIndex + 1);
        }
    }
}
