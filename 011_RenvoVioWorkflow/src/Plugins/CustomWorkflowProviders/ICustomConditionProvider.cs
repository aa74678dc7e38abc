/*
 * Contract for supplying a list of custom condition forms, each a FormBase instance.
 */
using System.Collections.Generic;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    public interface ICustomConditionProvider
    {
        List<FormBase> GetCustomConditions();
    }
}
