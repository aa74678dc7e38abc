using System.Collections.Generic;
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    /// <summary>
    /// Offers activities to the designer; WithPlugin adds those of a plugin to the runtime.
    /// </summary>
    public interface ICustomActivityProvider
    {
        /// <summary>
        /// One activity per action that is not excluded; empty, never null, while disabled.
        /// </summary>
        List<ActivityBase> GetCustomActivities();
    }
}
