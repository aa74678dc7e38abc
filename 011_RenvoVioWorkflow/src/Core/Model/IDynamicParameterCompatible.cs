/*
 * Converts an object's properties to and from a string-keyed dictionary of untyped values.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Model
{
    public interface IDynamicParameterCompatible
    {
        IDictionary<string, object> GetPropertiesAsDictionary();
        void SetPropertiesFromDictionary(IDictionary<string, object> properties);
    }
}
