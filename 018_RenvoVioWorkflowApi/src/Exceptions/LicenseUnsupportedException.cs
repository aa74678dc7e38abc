/*
 * Carries a caller-supplied message when the license does not support a feature.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class LicenseUnsupportedException : InvalidOperationException
{
    public LicenseUnsupportedException(string message)
        : base(message)
    {
    }
}
