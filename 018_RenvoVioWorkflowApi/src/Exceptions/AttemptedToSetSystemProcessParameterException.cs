/*
 * Thrown on an attempt to set a reserved system process parameter, which the message names.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class AttemptedToSetSystemProcessParameterException : InvalidOperationException
{
    public AttemptedToSetSystemProcessParameterException(string parameterName)
        : base($"Attempted to set system parameter '{parameterName}'")
    {
    }
}
