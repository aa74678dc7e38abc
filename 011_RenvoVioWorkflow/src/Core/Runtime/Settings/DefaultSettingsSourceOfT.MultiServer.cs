/*
 * Binds the persisted settings source to MultiServerSettings, stored under the parameter type
 * WFE_MultiServerSettings; the parameter name is the same one the single-server source uses.
 */
namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    public class DefaultMultiServerSettingsSource : DefaultSettingsSource<MultiServerSettings>, IMultiServerSettingsSource
    {
        private const string SettingsParameterName = "DefaultSettingsSource_Settings";
        private const string SettingsParameterType = "WFE_MultiServerSettings";

        public DefaultMultiServerSettingsSource(WorkflowRuntime runtime) : base(runtime, SettingsParameterName, SettingsParameterType)
        {
        }
    }
}
