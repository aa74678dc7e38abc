/*
 * Checks that registering a license key whose signature does not verify throws LicenseException
 * with the message Incorrect license, and leaves the trial license and its one-instance limit in
 * place.
 */
using System.Text;
using RenvoVio.WorkflowServer.License;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

public class LicensingTests
{
    [Fact]
    public void UnsignedKeyIsRefusedAndTheTrialStays()
    {
        // A well-formed key for ten instances whose signature nobody made.
        var key = Licensing.LicenseKeyToString(new LicenseKey<WorkflowServerRestrictions>
        {
            Ref = "Acme",
            Restrictions = new WorkflowServerRestrictions(10),
            Hash = Convert.ToBase64String(Enumerable.Repeat((byte)7, 128).ToArray())
        });

        var ex = Assert.Throws<LicenseException>(() => Licensing.RegisterLicense(key));

        Assert.Equal("Incorrect license", ex.Message);
        // Read after the failed registration, the license must still be the trial one, so a
        // refused key does not replace it.
        Assert.Equal("TRIAL", Licensing.GetLicense().Ref);
        Assert.Equal(1, Licensing.GetLicenseRestrictions().MaxNumberOfInstances);
    }
}
