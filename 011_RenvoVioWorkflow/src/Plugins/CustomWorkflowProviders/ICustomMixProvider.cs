using System.Collections.Generic;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    /// <summary>
    /// Provider of actions, conditions and their formats that also offers them to the designer as
    /// ready-made activities and condition forms.
    /// </summary>
    public interface ICustomMixProvider : ICustomWorkflowActionProvider, ICustomDesignerParameterFormatProvider, ICustomConditionProvider, ICustomActivityProvider
    {
    }
}
