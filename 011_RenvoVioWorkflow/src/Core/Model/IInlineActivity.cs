/*
 * Declares an inline activity's name, its activity type and the optional scheme code it points to.
 */
using RenvoVio.Workflow.Core.Execution;

namespace RenvoVio.Workflow.Core.Model
{
    public interface IInlineActivity
    {
        string Name { get; set; }
        ActivityType ActivityType { get; set; }
        string? SchemeCode { get; set; }
    }
}
