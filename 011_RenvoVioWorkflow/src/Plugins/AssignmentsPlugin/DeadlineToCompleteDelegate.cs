using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Plugins.AssignmentsPlugin
{
    /// <summary>
    /// Host handler called by AssignmentCheckDeadline for an assignment whose completion deadline
    /// meets the condition.
    /// </summary>
    public delegate Task DeadlineToCompleteDelegate(Assignment assignment, AssignmentCheckDeadlineCondition condition);
}
