/*
 * Holds one process-wide license in a static field, starting from a trial license with
 * WorkflowServerRestrictions(1). RegisterLicense replaces it only after the license text verifies.
 * V2 text is verified by LicenseManagerV2. Other text is split into a customer id and an encoded
 * key, then checked for owner, release expiry against a fixed timestamp and trial expiry. Its
 * rebuilt signing string is then checked against the Base64 hash with the embedded RSA public key.
 * GetLicense and GetLicenseRestrictions hand out Clone() results, never the stored objects.
 */
using Newtonsoft.Json;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Runtime;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;


namespace RenvoVio.WorkflowServer.License
{
	/// <summary>
	/// Contains GetLicense() method and related methods. Also it has methods for registration license etc.
	/// </summary>
	public static class Licensing
    {
		public const int DefaultMaxNumberOfThreads = 2;
        private const string LicensePublicKey = "<RSAKeyValue><Modulus>v1AvrqJYEnQbv/155vre+1/WGYP90D1Ma+UwhGqhV0LgsG6128CC8jwk2FkvhAxCo6KawHpOX+fKsvz7cKdzWVRgswjpFDGKrMHi2mrq4WF8ouw2XQKMVspmsdQuoKFaawdBCzhpmyyWMozLCYnbSwoSLjFQ+K2sj6D6RXTepa8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Replaced as a whole reference; readers copy it to a local first, so the object cannot
        /// change between their null check and Clone.
        /// </summary>
        private static LicenseKey<BaseRestrictions> _currentLicense;
        /// <summary>
        /// Set once by the static constructor and compared with ReleaseExpiry in IsLicenseExpired.
        /// </summary>
        private static DateTime _assemblyDate;
        private static readonly LicenseKey<BaseRestrictions> _defaultLicense;

        static Licensing()
        {
			_defaultLicense = new LicenseKey<BaseRestrictions>
				{ 
					Ref = "TRIAL",
					Restrictions = new WorkflowServerRestrictions(1)
				};
            _currentLicense = _defaultLicense;
            _assemblyDate = RetrieveLinkerTimestamp();
        }

		/// <summary>
		/// Restores the trial license only when the field is null; a registered license is left in
		/// place.
		/// </summary>
		internal static void RegisterDefaultWorkflowServer()
		{
			if (_currentLicense == null)
			{
				_currentLicense = _defaultLicense;
			}
		}
		/// <summary>
		/// Return clone of the license
		/// </summary>
		/// <returns></returns>
		public static LicenseKey<BaseRestrictions> GetLicense()
		{
			var license = _currentLicense;
			if (license != null)
			{
				return (LicenseKey<BaseRestrictions>)license .Clone();
			}

			throw new LicenseException($"License of type {nameof(BaseRestrictions)} not found");
		}
       
        /// <summary>
        /// Return clone of license restrictions
        /// </summary>
        /// <returns></returns>
        public static BaseRestrictions GetLicenseRestrictions()
        {
            var license = _currentLicense;
            if (license != null)
            {
                return (BaseRestrictions)license.Restrictions.Clone();
            }
            
            throw new LicenseException($"License of type {nameof(BaseRestrictions)} not found");
        }

        internal static void RegisterLicense(string licenseText)
        {
            // On failure neither the current license nor the runtime registration changes.
            if (!VerifyLicenseKeyText(licenseText, out var licenseKey))
            {
                throw new LicenseException("Incorrect license");
            }

            _currentLicense = licenseKey;
            // The embedded workflow engine key is passed to the runtime only after the server
            // license has been stored.
            WorkflowRuntime.RegisterLicense(licenseKey.WorkflowLicenseKey);
        }


        /// <summary>
        /// Runs the same checks as RegisterLicense but changes no state and returns only the
        /// embedded workflow key.
        /// </summary>
        internal static string GetWorkflowLicenseKey(string licenseText)
        {
            if (!VerifyLicenseKeyText(licenseText, out var licenseKey))
            {
                throw new LicenseException("Incorrect license");
            }

            return licenseKey.WorkflowLicenseKey;
        }

        private static bool VerifyLicenseKeyText(this string licenseKeyText, out LicenseKey<BaseRestrictions> key)
        {
            var version = LicenseHelper.GetLicenseVersion(licenseKeyText);
            if (version == LicenseVersion.V2)
                return LicenseManagerV2.VerifyLicenseKeyText(licenseKeyText, out key);
            
            var rsa = new RSACryptoServiceProvider();
            RSACryptoServiceProviderExtensions.FromXmlString(rsa, LicensePublicKey);
            var key2 = rsa.ExportParameters(false);

            // Owner mismatch and expiry throw LicenseException here, before any signature check is
            // made.
            var licenseKey = ToLicenseKey<WorkflowServerRestrictions>(licenseKeyText);

            // The signed bytes are rebuilt from the parsed fields rather than taken from the text,
            // so altering any field makes verification fail.
            var dataToVerify = Encoding.UTF8.GetBytes(GetHashKeyToSign(licenseKey));
            var signedData = Convert.FromBase64String(licenseKey.Hash);

            // key is filled even when the signature check fails, so callers must rely on the
            // return value.
            key = new LicenseKey<BaseRestrictions>
            {
                Ref = licenseKey.Ref,
                Hash = licenseKey.Hash,
                LicenseExpiry = licenseKey.LicenseExpiry,
                ReleaseExpiry = licenseKey.ReleaseExpiry,
                Restrictions = licenseKey.Restrictions,
                CheckType = licenseKey.CheckType,
                LicenseType = licenseKey.LicenseType,
                WorkflowLicenseKey = licenseKey.WorkflowLicenseKey,
            };

            return VerifySignedHash(dataToVerify, signedData, key2);
        }

        private static LicenseKey<T> ToLicenseKey<T>(string licenseKeyText) where T : BaseRestrictions
        {
            // All whitespace is stripped first, so keys pasted with spaces or line breaks still
            // parse.
            licenseKeyText = Regex.Replace(licenseKeyText, @"\s+", "");
            // Splits at the first hyphen only, e.g. "A-B-C" gives "A" and "B-C", so the encoded
            // part may itself contain hyphens.
            var parts = SplitOnFirst(licenseKeyText, '-');
            var customerIdStr = parts[0];
            var licenseKey = LicenseKey<T>.LoadFromString(parts[1]);
            if (licenseKey.Ref != customerIdStr)
            {
                throw new LicenseException(
                    $"The license '{licenseKey.Ref}' is not assigned to CustomerId '{customerIdStr}'.");
            }

            if (IsLicenseExpired(licenseKey))
            {
                throw new LicenseException("The license '" + licenseKey.Ref + "' is expired.");
            }

            // Trial licenses are also rejected when LicenseExpiry is before today; an expiry of
            // today still passes.
            if (licenseKey.LicenseType == LicenseType.Trial)
            {
                var exp = (licenseKey).LicenseExpiry;
                if (exp != null && exp < DateTime.Today)
                {
                    throw new LicenseException("The license '" + licenseKey.Ref + "' is expired.");
                }
            }

            return licenseKey;
        }

        internal static bool IsLicenseExpired<T>(LicenseKey<T> licenseKey) where T: BaseRestrictions
        {
            var d = licenseKey.ReleaseExpiry;
            // A missing ReleaseExpiry never expires; otherwise the license fails when its release
            // expiry is earlier than _assemblyDate, whatever today's date is.
            return d.HasValue && d.Value < _assemblyDate;
        }

        /// <summary>
        /// Returns an empty array for null, a one-element array when needle is absent, otherwise
        /// two parts.
        /// </summary>
        private static string[] SplitOnFirst(string strVal, char needle)
        {
            if (strVal == null)
                return new string[0];
            var nPos = strVal.IndexOf(needle);
            if (nPos == -1)
                return new[] { strVal };

            return new[] { strVal.Substring(0, nPos), strVal.Substring(nPos + 1) };
        }

        private static bool VerifySignedHash(byte[] dataToVerify, byte[] signedData, RSAParameters key)
        {
            try
            {
                var rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(key);
                // A malformed key or signature that raises CryptographicException counts as not
                // verified.
                return rsa.VerifyData(dataToVerify, SHA1.Create(), signedData);
            }
            catch (CryptographicException)
            {

                return false;

            }
        }

        /// <summary>
        /// Returns string which may be used as license key
        /// </summary>
        /// <param name="key">license key</param>
        /// <returns></returns>
        public static string LicenseKeyToString<T>(LicenseKey<T> key) where T : BaseRestrictions
        {
            // Produces Ref, a hyphen, then Base64 of the signing string joined by ':' to the hash,
            // the same prefix-hyphen layout that ToLicenseKey splits.
            var str = GetHashKeyToSign(key) + ":" + key.Hash;
            return key.Ref  + "-" + Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// Return license key text to sign
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetHashKeyToSign<T>(LicenseKey<T> key) where T : BaseRestrictions
        {
            // Dates use literal dots in month-day-year order; a null date becomes an empty field
            // between two adjacent colons.
            var releaseExp = key.ReleaseExpiry != null ? key.ReleaseExpiry.Value.ToString("MM.dd.yyyy") : null;
            var exp = key.LicenseExpiry != null ? key.LicenseExpiry.Value.ToString("MM.dd.yyyy") : null;
            // Enum values enter the signing string as their numeric byte values.
            var rest = (byte)key.CheckType;
            var licenseType = (byte)key.LicenseType;
            // Restrictions are serialized to JSON and then Base64-encoded, so colons in the JSON
            // cannot shift the colon-separated fields.
            var restr = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(key.Restrictions)));
            return
                $"{key.Ref}:{releaseExp}:{exp}:{rest}:{licenseType}:{key.WorkflowLicenseKey}:{restr}";
        }

        private static DateTime RetrieveLinkerTimestamp()
        {
            // Built from a constant tick count in UTC rather than read from the assembly, so
            // release-expiry checks compare against the same instant on every run.
            return new DateTime(639264513396261330L, DateTimeKind.Utc);
        }
    }
}
