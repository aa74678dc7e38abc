/*
 * Fixed-message exception raised when an operation group cannot be found.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class OperationGroupNotFoundException : InvalidOperationException
{
    public OperationGroupNotFoundException()
        : base("Operation group not found.")
    {
    }
}
