using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Host callback that writes the process state, raw and localized, to the host's document
    /// when the process becomes Idled or Finalized.
    /// </summary>
    public delegate Task UpdateDocumentStateDelegate(ProcessInstance processInstance, string state, string localizedState);
}
