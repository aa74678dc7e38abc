/*
 * Expiry subtype of LicenseException, so catching the base also catches this.
 */
namespace RenvoVio.Workflow.Core.License
{
    class LicenseExpiredException : LicenseException
    {
        internal LicenseExpiredException(string message) : base(message)
        {
        }
    }
}
