/*
 * Fixed-message exception for using a workflow tenant snapshot that is obsolete.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class SnapshotIsObsoleteException : InvalidOperationException
{
    public SnapshotIsObsoleteException() 
        : base("Workflow tenant snapshot is obsolete and cannot be used.")
    {
    }
}
