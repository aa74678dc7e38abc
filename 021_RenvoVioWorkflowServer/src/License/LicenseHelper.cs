/*
 * Reads the license version from its text: at least three dash-separated parts whose first part is
 * "v2" in any case give V2, such as "V2-ref-data"; any other non-empty text gives V1.
 */
namespace RenvoVio.WorkflowServer.License;

internal static class LicenseHelper
{
    internal static LicenseVersion GetLicenseVersion(string licenseText)
    {
        if (string.IsNullOrEmpty(licenseText))
        {
            throw new LicenseException("Invalid format");
        }

        var licenseTokens = licenseText.Split('-');

        if (licenseTokens.Length < 3)
        {
            return LicenseVersion.V1;
        }

        return licenseTokens[0].ToLower() == "v2" ? LicenseVersion.V2 : LicenseVersion.V1;
    }
}
