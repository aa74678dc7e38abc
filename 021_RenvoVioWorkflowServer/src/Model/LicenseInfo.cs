/*
 * Describes a license: its holder, expiry dates, check type and named limits.
 */
namespace RenvoVio.WorkflowServer.Model;

public class LicenseInfo
{
    public string Holder;

    public string LicenseExpiry { get; set; }
    public string ReleaseExpiry { get; set; }

    public string LicenseCheckType { get; set; }
    
    public Dictionary<string, string> Limits;
}
