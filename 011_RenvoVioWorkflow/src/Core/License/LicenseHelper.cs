/*
 * Reads the licence format version from the first dash-separated part of a licence string.
 */
using System;

namespace RenvoVio.Workflow.Core.License
{
    internal static class LicenseHelper
    {
        internal static LicenseVersion GetLicenseVersion(string licenseText)
        {
            if (string.IsNullOrEmpty(licenseText))
                throw new LicenseException("Invalid format");

            var parts = licenseText.Split('-');

            // A null or empty string has already thrown; fewer than three parts means V1, and
            // otherwise "v2" in any case, as in "V2-a-b", gives V2.
            if (parts.Length < 3)
                return LicenseVersion.V1;

            return parts[0].ToLower() == "v2" ? LicenseVersion.V2 : LicenseVersion.V1;
        }
    }
}
