/*
 * Verifies a license string against an embedded RSA public key. The text is first parsed with
 * custom restrictions; if that parse's flag is set, it is kept, otherwise the text is parsed again
 * with workflow server restrictions. Each parse strips whitespace, splits on dashes, checks the
 * customer reference and expiry, and loads the key from the third part. The key's signing string
 * is hashed with SHA-512 and checked against its base64 Hash field as a PKCS#1 signature.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using RenvoVio.WorkflowServer.License.Extensions;

namespace RenvoVio.WorkflowServer.License;

#pragma warning disable SYSLIB0021
public static class LicenseManagerV2
{
    /// <summary>
    /// The XML holds only a modulus and exponent, so it can verify signatures but not create them.
    /// </summary>
    private const string LicensePublicKey =
        "<RSAKeyValue><Modulus>v1AvrqJYEnQbv/155vre+1/WGYP90D1Ma+UwhGqhV0LgsG6128CC8jwk2FkvhAxCo6KawHpOX+fKsvz7cKdzWVRgswjpFDGKrMHi2mrq4WF8ouw2XQKMVspmsdQuoKFaawdBCzhpmyyWMozLCYnbSwoSLjFQ+K2sj6D6RXTepa8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// A false result means only that the signature did not match; format, reference and expiry
    /// problems throw LicenseException instead. When it returns, licenseKey is filled whether or
    /// not the signature matched.
    /// </summary>
    internal static bool VerifyLicenseKeyText(string licenseText, out LicenseKey<BaseRestrictions> licenseKey)
    {
        using var rsa = RSA.Create();

        rsa.FromXmlString(LicensePublicKey);
        // Only the public parameters are exported, and VerifySignedHash imports them into a new
        // RSA instance.
        var publicKeyRSAParameters = rsa.ExportParameters(false);

        byte[] hashKey;
        // Every license goes through the CustomRestrictions parse first, so its reference and
        // expiry checks run even for standard licenses.
        if (IsCustomRestriction(licenseText, out var customLicense))
        {
            hashKey = GetHashKeyToSign(customLicense);

            licenseKey = new LicenseKey<BaseRestrictions>
            {
                CheckType = customLicense!.CheckType,
                Hash = customLicense.Hash,
                LicenseExpiry = customLicense.LicenseExpiry,
                LicenseType = customLicense.LicenseType,
                Ref = customLicense.Ref,
                ReleaseExpiry = customLicense.ReleaseExpiry,
                Restrictions = customLicense.Restrictions,
                WorkflowLicenseKey = customLicense.WorkflowLicenseKey
            };
        }
        else
        {
            var workflowServerLicense = ToLicenseKey<WorkflowServerRestrictions>(licenseText);
            hashKey = GetHashKeyToSign(workflowServerLicense);

            licenseKey = new LicenseKey<BaseRestrictions>
            {
                CheckType = workflowServerLicense.CheckType,
                Hash = workflowServerLicense.Hash,
                LicenseExpiry = workflowServerLicense.LicenseExpiry,
                LicenseType = workflowServerLicense.LicenseType,
                Ref = workflowServerLicense.Ref,
                ReleaseExpiry = workflowServerLicense.ReleaseExpiry,
                Restrictions = workflowServerLicense.Restrictions,
                WorkflowLicenseKey = workflowServerLicense.WorkflowLicenseKey
            };
        }

        byte[] signedData = Convert.FromBase64String(licenseKey.Hash);
        return VerifySignedHash(hashKey, signedData, publicKeyRSAParameters);
    }

    private static bool IsCustomRestriction(string licenseText, out LicenseKey<CustomRestrictions> key)
    {
        key = ToLicenseKey<CustomRestrictions>(licenseText);

        return key.Restrictions.CustomRestriction;
    }

    private static byte[] GetHashKeyToSign<T>(LicenseKey<T> licenseKey)
        where T : BaseRestrictions
    {
        var algorithm = SHA512.Create();
        // The signing string from LicenseKey.GetHashKeyToSign is UTF-8 encoded before hashing,
        // matching the "SHA512" name given to the deformatter.
        byte[] data = ConvertToByteArray(licenseKey.GetHashKeyToSign());
        return algorithm.ComputeHash(data);
    }

    private static LicenseKey<T> ToLicenseKey<T>(string licenseText)
        where T : BaseRestrictions
    {
        // Removing all whitespace first keeps line breaks in a pasted key from splitting tokens.
        licenseText = Regex.Replace(licenseText, @"\s+", "");

        // Part 1 must equal the key's Ref and part 2 holds the serialized key; part 0 is not read
        // here.
        var licenseInfo = GetLicenseInfo(licenseText, '-');

        var data = licenseInfo[1];
        var licenseKey = LicenseKey<T>.LoadFromString(licenseInfo[2]);

        if (licenseKey.Ref != data)
        {
            throw new LicenseException($"The license '{licenseKey.Ref}' is not assigned to CustomerId '{data}'");
        }

        if (licenseKey.IsLicenseExpired())
        {
            throw new LicenseException($"The license '{licenseKey.Ref}' is expired.");
        }

        // A trial license also fails once its LicenseExpiry date falls before today.
        if (licenseKey is { LicenseExpiry: not null, LicenseType: LicenseType.Trial } &&
            licenseKey.LicenseExpiry.Value < DateTime.Today)
        {
            throw new LicenseException($"The license '{licenseKey.Ref}' is expired.");
        }

        return licenseKey;
    }


    private static string[] GetLicenseInfo(string licenseText, char separator)
    {
        if (string.IsNullOrEmpty(licenseText))
        {
            throw new LicenseException("Invalid format");
        }

        var licenseTokens = licenseText.Split(separator);

        // Fewer than three parts, such as "v2-abc", is rejected as "Invalid format".
        if (licenseTokens.Length < 3)
        {
            throw new LicenseException("Invalid format");
        }

        return licenseTokens;
    }

    private static bool VerifySignedHash(byte[] dataToVerify, byte[] signedData, RSAParameters key)
    {
        using var rsa = RSA.Create();

        rsa.ImportParameters(key);

        // With PKCS#1 and SHA512 set, dataToVerify must already be the SHA-512 hash, not the raw
        // bytes.
        var rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsa);
        rsaDeformatter.SetHashAlgorithm("SHA512");
        return rsaDeformatter.VerifySignature(dataToVerify, signedData);
    }

    private static byte[] ConvertToByteArray(string line)
    {
        return Encoding.UTF8.GetBytes(line);
    }
}
#pragma warning restore SYSLIB0021
