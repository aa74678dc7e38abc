using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.License
{
    /// <summary>
    /// Holds the engine licence in force and applies its limits. Until a key is registered the
    /// default WorkflowEngineNetRestrictions apply.
    /// </summary>
    internal static class Licensing
    {
        /// <summary>
        /// RSA public key of the engine licences in XML form, the same key LicenseManagerV2 holds;
        /// only the holder of the matching private key can sign a key that passes.
        /// </summary>
        private const string LicensePublicKey = "<RSAKeyValue><Modulus>wg4zQAiXK7FefNGxEAfRIhZscy5tSKFPcWFAIwwjYQ7ZFDODFoUCQcIBu+p3DnZw7h3qLDmzlSW8K86bAQTyEXP1OSKrGxNf6Ai2p9++/W0WF7FazzLtk4fKnPUDjb0Q2LCI6W6BAFNm1zllVsE2VVSpn7W8nZDuffh2fLYoEVU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static readonly IWorkflowEngineNetRestriction DefaultRestrictions = new WorkflowEngineNetRestrictions();

        private static readonly object RegisterLock = new object();

        /// <summary>
        /// Null until a key is registered.
        /// </summary>
        private static volatile LicenseKey<IWorkflowEngineNetRestriction> _currentLicense;

        /// <summary>
        /// Raised after a registered key changes MaxNumberOfThreads, so a runtime can resize the
        /// semaphore that bounds its concurrent executions.
        /// </summary>
        internal static event EventHandler<TheadsCountChangedEventArgs> ThreadsCountChanged;

        /// <summary>
        /// The build date that Expiry is compared with.
        /// </summary>
        private static DateTime BuildDate => new DateTime(TimeHelper.CompileTime, DateTimeKind.Utc);

        /// <summary>
        /// The restrictions in force, read live; never null.
        /// </summary>
        private static IWorkflowEngineNetRestriction CurrentRestrictions => _currentLicense?.Restrictions ?? DefaultRestrictions;

        /// <summary>
        /// Number of executions a runtime may run at once under the licence in force.
        /// </summary>
        internal static int MaxNumberOfThreads => CurrentRestrictions.MaxNumberOfThreads;

        /// <summary>
        /// Returns a clone of the restrictions in force, so callers cannot change them.
        /// </summary>
        internal static IWorkflowEngineNetRestriction GetLicenseRestrictions()
        {
            return (IWorkflowEngineNetRestriction)CurrentRestrictions.Clone();
        }

        /// <summary>
        /// Verifies the key text and puts it in force. "v2-Ref-payload" keys go to LicenseManagerV2,
        /// every other text is read as a V1 "Ref-payload" key. Throws LicenseException for a bad,
        /// foreign or expired key, and the previous licence then stays in force.
        /// </summary>
        internal static void RegisterLicense(string licenseText)
        {
            LicenseKey<IWorkflowEngineNetRestriction> licenseKey;
            bool verified;
            try
            {
                verified = LicenseHelper.GetLicenseVersion(licenseText) == LicenseVersion.V2
                    ? LicenseManagerV2.VerifyLicenseKeyText(licenseText, out licenseKey)
                    : VerifyLicenseKeyText(licenseText, out licenseKey);
            }
            catch (Exception e) when (e is not LicenseException)
            {
                throw new LicenseException("Incorrect license: " + e.Message);
            }

            if (!verified || licenseKey?.Restrictions == null)
            {
                throw new LicenseException("Incorrect license");
            }

            int oldThreads;
            int newThreads;
            lock (RegisterLock)
            {
                oldThreads = MaxNumberOfThreads;
                _currentLicense = licenseKey;
                newThreads = MaxNumberOfThreads;
            }

            if (oldThreads != newThreads)
            {
                ThreadsCountChanged?.Invoke(null, new TheadsCountChangedEventArgs(oldThreads, newThreads));
            }
        }

        /// <summary>
        /// Returns the text that is signed: "Ref:Expiry:Restrictions", with Expiry as "MM.dd.yyyy"
        /// (empty when there is none) and Restrictions as Base64 of their JSON, so colons inside
        /// the JSON cannot shift the fields.
        /// </summary>
        internal static string GetHashKeyToSign<T>(LicenseKey<T> licenseKey) where T : IWorkflowEngineNetRestriction
        {
            var expiry = licenseKey.Expiry?.ToString(LicenseKey<T>.ExpiryFormat, System.Globalization.CultureInfo.InvariantCulture);
            var restrictions = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(licenseKey.Restrictions)));
            return $"{licenseKey.Ref}:{expiry}:{restrictions}";
        }

        /// <summary>
        /// An Expiry before the build date means this build is not covered. No Expiry means no
        /// limit.
        /// </summary>
        internal static bool IsLicenseExpired<T>(LicenseKey<T> licenseKey) where T : IWorkflowEngineNetRestriction
        {
            return licenseKey.Expiry.HasValue && licenseKey.Expiry.Value < BuildDate;
        }

        /// <summary>
        /// Throws LicenseException when the scheme has more activities, transitions or commands
        /// than the licence in force allows. A negative limit means no limit.
        /// </summary>
        internal static void CheckSchemeRestrictions(ProcessDefinition processDefinition)
        {
            if (processDefinition == null)
            {
                throw new ArgumentNullException(nameof(processDefinition));
            }

            var restrictions = CurrentRestrictions;
            CheckLimit(processDefinition.Name, "activities", processDefinition.Activities?.Count ?? 0, restrictions.MaxNumberOfActivities);
            CheckLimit(processDefinition.Name, "transitions", processDefinition.Transitions?.Count ?? 0, restrictions.MaxNumberOfTransitions);
            CheckLimit(processDefinition.Name, "commands", processDefinition.Commands?.Count ?? 0, restrictions.MaxNumberOfCommands);
        }

        /// <summary>
        /// Throws LicenseException when the scheme code is not among the stored codes and they
        /// already number as many schemes as the licence in force allows. A negative limit means
        /// no limit.
        /// </summary>
        internal static void CheckNumberOfSchemes(string schemeCode, ICollection<string> storedSchemeCodes)
        {
            var max = CurrentRestrictions.MaxNumberOfSchemes;
            if (max >= 0 && storedSchemeCodes.Count >= max && !storedSchemeCodes.Contains(schemeCode))
            {
                throw new LicenseException($"The scheme '{schemeCode}' can't be saved. Maximum number of schemes for your license is {max}.");
            }
        }

        private static void CheckLimit(string schemeName, string items, int count, int max)
        {
            if (max >= 0 && count > max)
            {
                throw new LicenseException($"The scheme '{schemeName}' has {count} {items}. Maximum number of {items} in a scheme for your license is {max}.");
            }
        }

        /// <summary>
        /// V1 key text "Ref-payload", split at the first dash; the signature is RSA PKCS#1 over
        /// SHA-1. The reference and expiry are checked before the signature.
        /// </summary>
        private static bool VerifyLicenseKeyText(string licenseText, out LicenseKey<IWorkflowEngineNetRestriction> licenseKey)
        {
            licenseText = Regex.Replace(licenseText, @"\s+", "");
            var separator = licenseText.IndexOf('-');
            if (separator <= 0 || separator == licenseText.Length - 1)
            {
                throw new LicenseException("Invalid format");
            }

            var customerRef = licenseText.Substring(0, separator);
            var key = LicenseKey<WorkflowEngineNetRestrictions>.LoadFromString(licenseText.Substring(separator + 1));

            if (key.Ref != customerRef)
            {
                throw new LicenseException("The license '" + key.Ref + "' is not assigned to CustomerId '" + customerRef + "'");
            }

            if (IsLicenseExpired(key))
            {
                throw new LicenseExpiredException("The license '" + key.Ref + "' is expired.");
            }

            licenseKey = new LicenseKey<IWorkflowEngineNetRestriction>
            {
                Ref = key.Ref,
                Hash = key.Hash,
                Expiry = key.Expiry,
                Restrictions = key.Restrictions
            };

            var dataToVerify = Encoding.UTF8.GetBytes(GetHashKeyToSign(key));
            byte[] signedData;
            try
            {
                signedData = Convert.FromBase64String(key.Hash);
            }
            catch (FormatException)
            {
                return false;
            }

            return VerifySignedHash(dataToVerify, signedData);
        }

        /// <summary>
        /// A malformed signature is reported as a failed check rather than thrown.
        /// </summary>
        private static bool VerifySignedHash(byte[] dataToVerify, byte[] signedData)
        {
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(LicensePublicKey);
                    return rsa.VerifyData(dataToVerify, signedData, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
