/*
 * Declares an async handler that turns a designer request into an untyped result.
 */
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Designer
{
    public interface IDesignerAction
    {
        Task<object> ExecuteDesignerApi(DesignerRequest designerRequest);
    }
}
