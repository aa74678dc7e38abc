/*
 * Checks that role checks keep to the tenant of a process. Two users hold the Reviewer role, one
 * in tenant t1 and one in another tenant, and a process of the Document scheme is created in t1.
 * Each test starts its own server on a fresh PostgresFixture and builds this same setup. One test
 * then asks IdentityRuleProvider.CheckRole and the other asks BasicPlugin.RoleCheck.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.RuleProviders;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The role rules of the server on PostgreSQL for a process of a tenant: holders of the role in that
/// tenant pass, holders of a same-named role in another tenant do not.
/// </summary>
public class TenantRoleCheckTests
{
    [Fact]
    public async Task RoleCheckPassesOnlyForUsersOfTheProcessTenant()
    {
        using var fixture = new PostgresFixture();
        await using var server = await ServerOnDatabase.StartAsync("Postgres", fixture.ConnectionString, fixture.SchemaName);
        var runtime = server.Server.WorkflowRuntime;
        var sameTenant = (await runtime.UpdateUserAsync(new UserEditModel { Login = "bob", Password = "secret", Name = "bob", TenantId = "t1", Roles = new() { "Reviewer" } })).Id;
        // The other tenant is t11, which begins with t1, so the check must compare tenant ids as
        // whole values, not by prefix.
        var otherTenant = (await runtime.UpdateUserAsync(new UserEditModel { Login = "carl", Password = "secret", Name = "carl", TenantId = "t11", Roles = new() { "Reviewer" } })).Id;
        var scheme = await runtime.Builder.GetProcessSchemeAsync(ServerOnDatabase.SchemeCode);
        // The last argument puts the process in tenant t1; the scheme is the Document scheme that
        // ServerOnDatabase.StartAsync saved.
        var process = ProcessInstance.Create(runtime, scheme.Id, Guid.NewGuid(), scheme, false, "t1");
        var rules = new IdentityRuleProvider();

        // User ids are passed as strings, the form identity ids take in rule checks.
        Assert.True(await rules.CheckRole(process, runtime, sameTenant.ToString(), "Reviewer"));
        Assert.False(await rules.CheckRole(process, runtime, otherTenant.ToString(), "Reviewer"));
    }

    [Fact]
    public async Task ServerPluginRoleCheckPassesOnlyForUsersOfTheProcessTenant()
    {
        using var fixture = new PostgresFixture();
        await using var server = await ServerOnDatabase.StartAsync("Postgres", fixture.ConnectionString, fixture.SchemaName);
        var runtime = server.Server.WorkflowRuntime;
        var sameTenant = (await runtime.UpdateUserAsync(new UserEditModel { Login = "bob", Password = "secret", Name = "bob", TenantId = "t1", Roles = new() { "Reviewer" } })).Id;
        // Here the other tenant is t2, whose name has nothing in common with t1.
        var otherTenant = (await runtime.UpdateUserAsync(new UserEditModel { Login = "carl", Password = "secret", Name = "carl", TenantId = "t2", Roles = new() { "Reviewer" } })).Id;
        var scheme = await runtime.Builder.GetProcessSchemeAsync(ServerOnDatabase.SchemeCode);
        var process = ProcessInstance.Create(runtime, scheme.Id, Guid.NewGuid(), scheme, false, "t1");
        var plugin = new Plugins.BasicPlugin();

        Assert.True(await plugin.RoleCheck(process, runtime, sameTenant.ToString(), "Reviewer"));
        Assert.False(await plugin.RoleCheck(process, runtime, otherTenant.ToString(), "Reviewer"));
    }
}
