/*
 * Lets callers run the Licensing key checks as methods on a LicenseKey; each method only passes
 * the key to the matching static Licensing method.
 */
namespace RenvoVio.WorkflowServer.License.Extensions;

/// <summary>
/// Licensing's key helpers in extension form.
/// </summary>
public static class LicenseKeyExtensions
{
    public static string GetHashKeyToSign<T>(this LicenseKey<T> key) where T : BaseRestrictions
    {
        return Licensing.GetHashKeyToSign(key);
    }

    public static bool IsLicenseExpired<T>(this LicenseKey<T> key) where T : BaseRestrictions
    {
        return Licensing.IsLicenseExpired(key);
    }
}
