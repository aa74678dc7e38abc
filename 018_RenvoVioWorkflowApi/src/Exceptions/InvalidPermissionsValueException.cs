/*
 * Thrown for a bad permissions value; a null value appears as "unknown" in the message.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class InvalidPermissionsValueException : InvalidOperationException
{
    public InvalidPermissionsValueException(string value)
        : base($"Invalid permissions value '{value ?? "unknown"}' provided.")
    {
        
    }
}
