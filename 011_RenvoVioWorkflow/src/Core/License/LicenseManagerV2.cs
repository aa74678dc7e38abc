/*
 * Verifies a license text against an embedded RSA public key. The text is stripped of whitespace,
 * split on '-', its payload loaded into a license key and checked for a matching customer
 * reference and for expiry. A SHA-512 hash of the key data is then checked against the signature
 * stored in the key's Hash field. The text is first read with custom restrictions, and only if
 * that flag is off is it read again with the standard restriction type; either result is copied
 * into a key typed by the restriction interface.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RenvoVio.Workflow.Core.License
{
    internal static class LicenseManagerV2
    {
        private const string LicensePublicKey = "<RSAKeyValue><Modulus>wg4zQAiXK7FefNGxEAfRIhZscy5tSKFPcWFAIwwjYQ7ZFDODFoUCQcIBu+p3DnZw7h3qLDmzlSW8K86bAQTyEXP1OSKrGxNf6Ai2p9++/W0WF7FazzLtk4fKnPUDjb0Q2LCI6W6BAFNm1zllVsE2VVSpn7W8nZDuffh2fLYoEVU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Returns false only when the signature check fails; malformed, mismatched or expired text
        /// throws from parsing instead of returning false.
        /// </summary>
        internal static bool VerifyLicenseKeyText(string licenseText, out LicenseKey<IWorkflowEngineNetRestriction> licenseKey)
        {
            using (var key = RSA.Create())
            {
                key.FromXmlString(LicensePublicKey);

                // Only the public parameters are exported, which is all that signature
                // verification needs.
                var providerParams = key.ExportParameters(false);
                byte[] hashbytesToSign;
                
                // The text is always parsed once as custom restrictions just to read the flag, so
                // the format, reference and expiry checks run before either branch is taken.
                if (IsCustomRestriction(licenseText, out var customKey))
                {
                    hashbytesToSign = GetHashKeyToSign(customKey);
                    licenseKey = new LicenseKey<IWorkflowEngineNetRestriction>
                    {
                        Ref = customKey.Ref,
                        Hash = customKey.Hash,
                        Expiry = customKey.Expiry,
                        Restrictions = customKey.Restrictions
                    };
                }
                else
                {
                    // In this branch the text is parsed a second time with the standard
                    // restriction type, and the hash comes from that parsed key.
                    var tmpLicenseKey = ToLicenseKey<WorkflowEngineNetRestrictions>(licenseText);
                    hashbytesToSign = GetHashKeyToSign(tmpLicenseKey);
                    licenseKey = new LicenseKey<IWorkflowEngineNetRestriction>
                    {
                        Ref = tmpLicenseKey.Ref,
                        Hash = tmpLicenseKey.Hash,
                        Expiry = tmpLicenseKey.Expiry,
                        Restrictions = tmpLicenseKey.Restrictions
                    };
                }

                // The Hash field holds the signature as Base64; text that isn't valid Base64
                // throws here.
                var signedData = Convert.FromBase64String(licenseKey.Hash);

                return VerifySignedHash(hashbytesToSign, signedData, providerParams);
            }
        }

        private static bool IsCustomRestriction(string licenseText, out LicenseKey<CustomRestrictions> key)
        {
            key = ToLicenseKey<CustomRestrictions>(licenseText);

            return key.Restrictions.CustomRestriction;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string that Licensing builds from the key with SHA-512,
        /// the same algorithm set in VerifySignedHash.
        /// </summary>
        internal static byte[] GetHashKeyToSign<T>(LicenseKey<T> licenseKey)
            where T : IWorkflowEngineNetRestriction
        {
            var hash = SHA512.Create();
            var keyToSign = Licensing.GetHashKeyToSign(licenseKey);
            var licenseText = ConvertToByteArray(keyToSign);
            return hash.ComputeHash(licenseText);
        }

        private static LicenseKey<T> ToLicenseKey<T>(string licenseText)
            where T : IWorkflowEngineNetRestriction
        {
            // Removing all whitespace first means spaces or line breaks pasted into the key don't
            // affect parsing.
            licenseText = Regex.Replace(licenseText, @"\s+", "");

            var partials = GetLicenseInfo(licenseText, '-');

            // Index 0 is ignored and any parts after index 2 are dropped; for example,
            // "X-ABC-payload" gives reference "ABC" and payload "payload".
            var customerRef = partials[1];
            var licensePart = partials[2];

            var licenseKey = LicenseKey<T>.LoadFromString(licensePart);
            // The reference stored in the payload must equal the one written before it in the
            // text.
            if (licenseKey.Ref != customerRef)
            {
                throw new LicenseException("The license '" + licenseKey.Ref + "' is not assigned to CustomerId '" +
                                           customerRef + "'");
            }

            if (Licensing.IsLicenseExpired(licenseKey))
            {
                throw new LicenseExpiredException("The license '" + licenseKey.Ref + "' is expired.");
            }

            return licenseKey;
        }

        private static string[] GetLicenseInfo(string licenseText, char separator)
        {
            if (string.IsNullOrEmpty(licenseText))
            {
                throw new LicenseException("Invalid format");
            }

            var partials = licenseText.Split(separator);
            // Text with fewer than three parts, such as "A-B", is rejected, just as null or empty
            // text is above.
            if (partials.Length < 3)
            {
                throw new LicenseException("Invalid format");
            }

            return partials;
        }

        /// <summary>
        /// Checks a PKCS#1 v1.5 signature over a hash that has already been computed, using only
        /// the public key parameters.
        /// </summary>
        private static bool VerifySignedHash(byte[] dataToVerify, byte[] signedData, RSAParameters key)
        {
            using (var rsa = RSA.Create())
            {
                // Create a new instance of RSAPKCS1SignatureDeformatter based on RSA
                var rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsa);

                // Import the key information.
                rsa.ImportParameters(key);

                // Set the hash algorithm to SHA512.
                rsaDeformatter.SetHashAlgorithm("SHA512");

                return rsaDeformatter.VerifySignature(dataToVerify, signedData);
            }
        }

        private static byte[] ConvertToByteArray(string line)
        {
            return System.Text.Encoding.UTF8.GetBytes(line);
        }
    }
}
