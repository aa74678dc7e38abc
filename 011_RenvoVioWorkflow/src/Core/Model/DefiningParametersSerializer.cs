using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Writes the parameters that select a variant of a scheme as one string, so that equal sets
    /// of parameters always give equal strings.
    /// </summary>
    public static class DefiningParametersSerializer
    {
        /// <summary>
        /// Keys are ordered ordinally before serialization, so the order in which they were added
        /// does not matter. Null and an empty set both give "{}".
        /// </summary>
        public static string Serialize(IDictionary<string, object> parameters)
        {
            var ordered = parameters == null
                ? new SortedDictionary<string, object>(StringComparer.Ordinal)
                : new SortedDictionary<string, object>(parameters, StringComparer.Ordinal);

            return ParametersSerializer.Serialize(ordered);
        }
    }
}
