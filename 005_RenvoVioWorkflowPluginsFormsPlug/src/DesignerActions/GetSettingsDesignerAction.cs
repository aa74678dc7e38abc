/*
 * Returns the owning plugin's Settings object to the designer as an already completed task. The
 * request is ignored, so each call yields whatever Settings holds at that moment.
 */
using RenvoVio.Workflow.Core.Designer;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions
{
    internal class GetSettingsDesignerAction : IDesignerAction
    {
        private readonly FormsPlugin _formsPlugin;
        public GetSettingsDesignerAction(FormsPlugin formsPlugin)
        {
            _formsPlugin = formsPlugin;
        } 
        public Task<object> ExecuteDesignerApi(DesignerRequest designerRequest)
        {
            return Task.FromResult((object)_formsPlugin.Settings);
        }
    }
}
