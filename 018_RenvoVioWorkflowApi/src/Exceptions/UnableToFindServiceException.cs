/*
 * States which service group is not registered and which extension method registers it.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class UnableToFindServiceException : InvalidOperationException
{
    public UnableToFindServiceException(string serviceName, string extensionMethodName)
        : base($"Unable to find {serviceName} Services, " +
               $"use {extensionMethodName} extension method to register them.")
    {
    }
}
