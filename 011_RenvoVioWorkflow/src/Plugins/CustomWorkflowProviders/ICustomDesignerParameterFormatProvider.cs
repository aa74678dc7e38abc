/*
 * Extends the designer parameter format provider with format checks for actions, async actions,
 * conditions and async conditions; each returns a bool, outputs a string list, and takes an
 * optional withExceptions flag defaulting to false.
 */
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    public interface ICustomDesignerParameterFormatProvider : IDesignerParameterFormatProvider
    {
        bool ValidateActionsFormats(out List<string> actions, bool withExceptions = false);
        bool ValidateActionsAsyncFormats(out List<string> actionsAsync, bool withExceptions = false);
        bool ValidateConditionsFormats(out List<string> conditions, bool withExceptions = false);
        bool ValidateConditionsAsyncFormats(out List<string> conditionsAsync, bool withExceptions = false);
    }
}
