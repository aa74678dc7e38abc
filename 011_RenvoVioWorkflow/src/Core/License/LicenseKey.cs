using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;

namespace RenvoVio.Workflow.Core.License
{
    /// <summary>
    /// A licence key: the customer reference, the date until which released builds are covered,
    /// the restrictions, and the signature (Hash) over the other three.
    /// </summary>
    internal sealed class LicenseKey<T> where T : IWorkflowEngineNetRestriction
    {
        /// <summary>
        /// Format of Expiry in the key text, e.g. 5 March 2024 is "03.05.2024".
        /// </summary>
        internal const string ExpiryFormat = "MM.dd.yyyy";

        /// <summary>
        /// Customer reference.
        /// </summary>
        public string Ref { get; set; }

        /// <summary>
        /// Base64 signature of Licensing.GetHashKeyToSign of this key.
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Builds compiled after this date are not covered; null means no limit.
        /// </summary>
        public DateTime? Expiry { get; set; }

        public T Restrictions { get; set; }

        /// <summary>
        /// Reads the payload of a key text: Base64 of "Ref:Expiry:Restrictions:Hash", where
        /// Restrictions is Base64 of their JSON and Expiry is empty when there is none. Only the
        /// format is checked here; the caller checks the reference, expiry and signature.
        /// </summary>
        public static LicenseKey<T> LoadFromString(string licenseString)
        {
            if (string.IsNullOrEmpty(licenseString))
            {
                throw new LicenseException("Invalid format");
            }

            var parts = FromBase64(licenseString).Split(':');
            if (parts.Length != 4 || string.IsNullOrEmpty(parts[0]) || string.IsNullOrEmpty(parts[3]))
            {
                throw new LicenseException("Invalid format");
            }

            DateTime? expiry = null;
            if (!string.IsNullOrEmpty(parts[1]))
            {
                if (!DateTime.TryParseExact(parts[1], ExpiryFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    throw new LicenseException("Invalid format");
                }

                expiry = date;
            }

            T restrictions;
            try
            {
                restrictions = JsonConvert.DeserializeObject<T>(FromBase64(parts[2]));
            }
            catch (JsonException)
            {
                throw new LicenseException("Invalid format");
            }

            // A key without restrictions is malformed; it must never fall back to any default.
            if (restrictions == null)
            {
                throw new LicenseException("Invalid format");
            }

            return new LicenseKey<T>
            {
                Ref = parts[0],
                Expiry = expiry,
                Restrictions = restrictions,
                Hash = parts[3]
            };
        }

        private static string FromBase64(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch (FormatException)
            {
                throw new LicenseException("Invalid format");
            }
        }
    }
}
