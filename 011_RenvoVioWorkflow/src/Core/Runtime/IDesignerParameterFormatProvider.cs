using System.Collections.Generic;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Describes to the designer the parameters an action, condition or rule takes.
    /// </summary>
    public interface IDesignerParameterFormatProvider
    {
        /// <summary>
        /// An empty list, or null, when the provider knows no format for the name.
        /// </summary>
        List<CodeActionParameterDefinition> GetFormat(CodeActionType type, string name, string schemeCode = null);
    }
}
