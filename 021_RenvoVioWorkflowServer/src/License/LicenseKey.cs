using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.License;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.WorkflowServer.License;

/// <summary>
/// A server licence key: the customer reference, the expiry dates, the server restrictions, the
/// embedded engine key and the signature (Hash) over all of them.
/// </summary>
public sealed class LicenseKey<T> where T : BaseRestrictions
{
    /// <summary>
    /// Format of the dates in the key text, e.g. 5 March 2024 is "03.05.2024".
    /// </summary>
    private const string DateFormat = "MM.dd.yyyy";

    public string Ref { get; set; }

    /// <summary>
    /// Base64 signature of Licensing.GetHashKeyToSign of this key.
    /// </summary>
    public string Hash { get; set; }

    public DateTime? LicenseExpiry { get; set; }

    /// <summary>
    /// Builds made after this date are not covered; null means no limit.
    /// </summary>
    public DateTime? ReleaseExpiry { get; set; }

    public LicenseCheckType CheckType { get; set; }

    public LicenseType LicenseType { get; set; }

    /// <summary>
    /// The engine's licence key carried inside the server key.
    /// </summary>
    public string WorkflowLicenseKey { get; set; }

    public T Restrictions { get; set; }

    /// <summary>
    /// Reads the payload of a key text, the inverse of Licensing.LicenseKeyToString: Base64 of
    /// "Ref:ReleaseExpiry:LicenseExpiry:CheckType:LicenseType:WorkflowLicenseKey:Restrictions:Hash",
    /// where Restrictions is Base64 of their JSON. Only the format is checked here; the caller
    /// checks the reference, expiry and signature.
    /// </summary>
    public static LicenseKey<T> LoadFromString(string licenseString)
    {
        if (string.IsNullOrEmpty(licenseString))
        {
            throw new LicenseException("Invalid format");
        }

        var parts = FromBase64(licenseString).Split(':');
        if (parts.Length != 8 || string.IsNullOrEmpty(parts[0]) || string.IsNullOrEmpty(parts[7]))
        {
            throw new LicenseException("Invalid format");
        }

        T restrictions;
        try
        {
            restrictions = JsonConvert.DeserializeObject<T>(FromBase64(parts[6]));
        }
        catch (JsonException)
        {
            throw new LicenseException("Invalid format");
        }

        // A key without restrictions is malformed; it must never fall back to the trial.
        if (restrictions == null)
        {
            throw new LicenseException("Invalid format");
        }

        return new LicenseKey<T>
        {
            Ref = parts[0],
            ReleaseExpiry = ParseDate(parts[1]),
            LicenseExpiry = ParseDate(parts[2]),
            CheckType = (LicenseCheckType)ParseByte(parts[3]),
            LicenseType = (LicenseType)ParseByte(parts[4]),
            WorkflowLicenseKey = parts[5],
            Restrictions = restrictions,
            Hash = parts[7]
        };
    }

    public LicenseKey<T> Clone()
    {
        return new LicenseKey<T>
        {
            Ref = Ref,
            Hash = Hash,
            LicenseExpiry = LicenseExpiry,
            ReleaseExpiry = ReleaseExpiry,
            CheckType = CheckType,
            LicenseType = LicenseType,
            WorkflowLicenseKey = WorkflowLicenseKey,
            Restrictions = (T)Restrictions?.Clone()
        };
    }

    /// <summary>
    /// The engine's limits. Registering a server key registers its WorkflowLicenseKey with the
    /// engine, so the engine holds them; without a key they are the engine's defaults.
    /// </summary>
    public IWorkflowEngineNetRestriction GetEngineRestrictions()
    {
        return WorkflowRuntime.GetLicenseRestrictions();
    }

    private static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (!DateTime.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            throw new LicenseException("Invalid format");
        }

        return date;
    }

    private static byte ParseByte(string value)
    {
        if (!byte.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var result))
        {
            throw new LicenseException("Invalid format");
        }

        return result;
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
