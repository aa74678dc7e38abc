using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Host lookup of the approvers of an approval stage, used by FillApproversUsers.
    /// </summary>
    public delegate Task<IEnumerable<string>> ApproversInStageAsyncDelegate(string stageName, ProcessInstance processInstance);
}
