/*
 * Reports a process parameter that could not be deserialized, giving its name and the full name of
 * the target type.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class ProcessParameterDeserializationException : InvalidOperationException
{
    public ProcessParameterDeserializationException(string parameterName, Type targetType)
        : base($"Unable to deserialize process parameter '{parameterName}' to type '{targetType.FullName}'")
    {
    }
}
