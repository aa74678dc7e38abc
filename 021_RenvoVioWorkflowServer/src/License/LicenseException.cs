/*
 * License failure exception; the second constructor builds its message from a limit's name,
 * allowed value and actual total.
 */
namespace RenvoVio.WorkflowServer.License;

public class LicenseException(string message) : Exception(message)
{
    public LicenseException(string name, long allowed, long total)
        : this($"Max number of {name} = {allowed} is exceeding their total number = {total}.")
    {
    }
}
