/*
 * One column of the user list and the direction to sort it.
 */
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.WorkflowServer.Model.Users
{
    public class ColumnSort
    {
        public string Column { get; set; }

        public SortDirection Direction { get; set; }
    }
}
