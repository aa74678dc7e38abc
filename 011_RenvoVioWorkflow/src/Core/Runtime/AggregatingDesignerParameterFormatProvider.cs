/*
 * Returns the parameter format from the first provider, newest registration first, that gives a
 * non-null, non-empty list for the code action. Older providers are not asked after that, and an
 * empty list comes back when no provider answers.
 */
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class AggregatingDesignerParameterFormatProvider : BaseAggregatingProvider<IDesignerParameterFormatProvider>, IDesignerParameterFormatProvider
    {
        public List<CodeActionParameterDefinition> GetFormat(CodeActionType type, string name, string schemeCode)
        {                      
            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                var format = provider.GetFormat(type, name, schemeCode);
                if(format != null && format.Any())
                    return format;
            }
            return new List<CodeActionParameterDefinition>();
        }
    }
}
