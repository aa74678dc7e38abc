/*
 * Each test starts its own ApiHost on the shared PostgresFixture and disposes it through await
 * using. The first sends requests with and without the permissions header, the second drives a
 * permissions builder from the host's services, and the third expects startup to fail for a named
 * tenant.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api.Exceptions;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.Workflow.Api.Tests;

/// <summary>
/// Endpoint security by the permissions claim, and the licence check on named tenants.
/// </summary>
public class SecurityAndLicenseTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public SecurityAndLicenseTests(PostgresFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task OperationDeniedByTheClaimIsRefusedWhileOthersPass()
    {
        await using var host = await ApiHost.StartAsync(_fixture, secured: true);
        // Allows the whole API but denies its rpc group, so the rpc call is refused while liveness
        // passes.
        const string permissions = "allow:workflow-api;deny:workflow-api.rpc";

        var refused = await host.SendAsync(HttpMethod.Post, "rpc/runtime-get-running-status", new { }, permissions);
        var allowed = await host.SendAsync(HttpMethod.Get, "liveness", permissions: permissions);
        // Without the header the test handler still signs the request in, but with no claim, so
        // the answer is Forbidden rather than Unauthorized.
        var withoutClaim = await host.SendAsync(HttpMethod.Get, "liveness");

        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, withoutClaim.StatusCode);
    }

    [Fact]
    public async Task InvalidTenantExceptionLeavesTheTenantPolicyAsItWas()
    {
        await using var host = await ApiHost.StartAsync(_fixture, secured: true);
        var builder = host.Services.GetRequiredService<IWorkflowApiPermissions>().CreateBuilder();
        var denyExceptT1 = builder.DenyAllTenantsExcept("t1").GetValue();
        // The empty single-tenant id throws, and the value built before is kept.
        Assert.Throws<InvalidTenantIdException>(() => builder.AllowAllTenantsExcept(""));
        Assert.Equal(denyExceptT1, builder.GetValue());

        var allowAll = builder.AllowAllTenants().GetValue();
        Assert.Throws<InvalidTenantIdException>(() => builder.DenyAllTenantsExcept("t2", ""));
        Assert.Equal(allowAll, builder.GetValue());
    }

    [Fact]
    public async Task NamedTenantIsRefusedWithoutAMultitenancyLicense()
    {
        // The failure surfaces from StartAsync, which disposes the half-started app before
        // rethrowing.
        await Assert.ThrowsAsync<LicenseUnsupportedException>(() => ApiHost.StartAsync(_fixture, tenantIds: ["t1"]));
    }
}
