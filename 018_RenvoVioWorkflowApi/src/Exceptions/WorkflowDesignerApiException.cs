/*
 * Carries a caller-supplied message for errors in the workflow designer API.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class WorkflowDesignerApiException : InvalidOperationException
{
    public WorkflowDesignerApiException(string message)
        : base(message)
    {
    }
}
