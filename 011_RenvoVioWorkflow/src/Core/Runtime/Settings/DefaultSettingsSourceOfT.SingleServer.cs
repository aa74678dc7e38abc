/*
 * Binds the persisted settings source to SingleServerSettings, stored under the parameter type
 * WFE_SingleServerSettings; the parameter name is the same one the multi-server source uses.
 */
namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    public class DefaultSingleServerSettingsSource : DefaultSettingsSource<SingleServerSettings>, ISingleServerSettingsSource
    {
        private const string SettingsParameterName = "DefaultSettingsSource_Settings";
        private const string SettingsParameterType = "WFE_SingleServerSettings";

        public DefaultSingleServerSettingsSource(WorkflowRuntime runtime) : base(runtime, SettingsParameterName, SettingsParameterType)
        {
        }
    }
}
