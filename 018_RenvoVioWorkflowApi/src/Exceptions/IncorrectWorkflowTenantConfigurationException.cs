/*
 * Carries a caller-supplied message that describes a wrong workflow tenant configuration.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class IncorrectWorkflowTenantConfigurationException : InvalidOperationException
{
    public IncorrectWorkflowTenantConfigurationException(string message) : base(message)
    {
    }
}
