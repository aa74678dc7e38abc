/*
 * Passes licence keys that must be refused to RegisterLicense and checks that each one fails with
 * the expected reason. The test also checks that the global restriction limits, read before and
 * after the call, stay at their starting values.
 */
using System.Text;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

public class LicensingTests
{
    // Restrictions a refused key carries: if it were put in force, every limit would change.
    private const string GenerousRestrictions =
        "{\"MaxNumberOfActivities\":1000,\"MaxNumberOfTransitions\":1000,\"MaxNumberOfSchemes\":100,\"MaxNumberOfThreads\":16,\"MaxNumberOfCommands\":100}";

    /// <summary>
    /// Each row is a prefix, either none or v2-, plus a key text. The texts are: one with no
    /// payload, one that is not Base64, one naming a different customer id, and one whose customer
    /// id matches but whose signature does not verify.
    /// </summary>
    [Theory]
    [InlineData("", "no licence here", "Invalid format")]
    [InlineData("v2-", "Acme-not*base64", "Invalid format")]
    [InlineData("", "Other-{payload}", "not assigned to CustomerId 'Other'")]
    [InlineData("v2-", "Other-{payload}", "not assigned to CustomerId 'Other'")]
    [InlineData("", "Acme-{payload}", "Incorrect license")]
    [InlineData("v2-", "Acme-{payload}", "Incorrect license")]
    public void RefusedLicenceLeavesTheRestrictionsInForce(string version, string text, string reason)
    {
        // The payload names Acme and carries a signature nobody made; no key in this test run can pass.
        var payload = Base64($"Acme::{Base64(GenerousRestrictions)}:{Convert.ToBase64String(Enumerable.Repeat((byte)7, 128).ToArray())}");
        var before = Snapshot();

        // The {payload} marker is replaced by the encoded payload, and the version prefix goes in
        // front of the whole key.
        var ex = Assert.ThrowsAny<Exception>(() => WorkflowRuntime.RegisterLicense(version + text.Replace("{payload}", payload)));

        // The exception is matched by its type name.
        Assert.Equal("LicenseException", ex.GetType().Name);
        Assert.Contains(reason, ex.Message);
        Assert.Equal(before, Snapshot());
        // These are the limits in force when no licence is accepted, in Snapshot's order:
        // activities, transitions, commands, schemes, threads.
        Assert.Equal((15, 25, 5, 1, 2), Snapshot());
    }

    /// <summary>
    /// The tuple order differs from the JSON key order in GenerousRestrictions, so compare field by
    /// field when changing either.
    /// </summary>
    private static (int, int, int, int, int) Snapshot()
    {
        var r = WorkflowRuntime.GetLicenseRestrictions();
        return (r.MaxNumberOfActivities, r.MaxNumberOfTransitions, r.MaxNumberOfCommands, r.MaxNumberOfSchemes, r.MaxNumberOfThreads);
    }

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
}
