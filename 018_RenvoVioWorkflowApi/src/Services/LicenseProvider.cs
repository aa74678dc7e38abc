using RenvoVio.Workflow.Api.Exceptions;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api.Services;

/// <summary>
/// Puts the configured licence key in force for the engine and checks what the Workflow API may
/// serve under it. Without a key the engine's default restrictions apply.
/// </summary>
internal class LicenseProvider
{
    /// <summary>
    /// Named restriction of the engine licence that allows tenant ids other than the
    /// single-tenant id.
    /// </summary>
    internal const string MultitenancyRestriction = "Multitenancy";

    public LicenseProvider(WorkflowApiOptions options)
    {
        // An invalid key throws here, when the registry is built, and the previous licence stays
        // in force.
        if (!string.IsNullOrWhiteSpace(options.LicenseKey))
        {
            WorkflowRuntime.RegisterLicense(options.LicenseKey);
        }
    }

    /// <summary>
    /// Single-tenant mode (no id, or only the id "") needs no licence; any named tenant id needs
    /// the Multitenancy restriction.
    /// </summary>
    public void EnsureMultitenancySupported(IEnumerable<string> tenantIds)
    {
        if (tenantIds.All(string.IsNullOrEmpty))
        {
            return;
        }

        if (WorkflowRuntime.GetLicenseRestrictions().GetRestriction<bool>(MultitenancyRestriction) != true)
        {
            throw new LicenseUnsupportedException(
                "Multiple workflow tenants are not supported by the current license. Register a license with the Multitenancy restriction or use the single tenant id ''.");
        }
    }
}
