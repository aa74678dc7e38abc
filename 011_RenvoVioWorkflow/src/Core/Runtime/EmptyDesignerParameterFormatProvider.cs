using System.Collections.Generic;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Knows no format: every name gets an empty list. Stands in for a switched-off provider.
    /// </summary>
    public sealed class EmptyDesignerParameterFormatProvider : IDesignerParameterFormatProvider
    {
        public static EmptyDesignerParameterFormatProvider Value { get; } = new EmptyDesignerParameterFormatProvider();

        private EmptyDesignerParameterFormatProvider()
        {
        }

        public List<CodeActionParameterDefinition> GetFormat(CodeActionType type, string name, string schemeCode = null)
        {
            return new List<CodeActionParameterDefinition>();
        }
    }
}
