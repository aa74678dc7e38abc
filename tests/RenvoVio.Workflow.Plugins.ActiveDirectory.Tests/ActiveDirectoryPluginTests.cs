using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin;
using Xunit;

namespace RenvoVio.Workflow.Plugins.ActiveDirectory.Tests;

public class ActiveDirectoryPluginTests
{
    [Fact]
    public void RuntimeRefusesThePluginWithoutALicence()
    {
        // No key is registered, so the "ActiveDirectory" restriction is not granted; the directory
        // is never contacted.
        var source = new ActiveDirectorySource("Directory", "localhost", 389)
            .SetUsersSource(UsersSource.LDAPBaseDn("dc=example,dc=org"))
            .SetGroupsSource(GroupSource.LDAPBaseDn("dc=example,dc=org"));
        var runtime = new WorkflowRuntime(Guid.NewGuid());

        // Assert.Throws matches the exact type, so the plugin must throw Exception itself and not
        // a subclass.
        var ex = Assert.Throws<Exception>(() => runtime.WithPlugin(new ActiveDirectoryPlugin.ActiveDirectoryPlugin(source)));

        Assert.Equal("Your license doesn't include the Active Directory plugin", ex.Message);
        // A refused plugin must leave nothing behind: no plugin, no ActiveDirectoryGroup rule and
        // no custom activity.
        Assert.Empty(runtime.Plugins);
        Assert.DoesNotContain("ActiveDirectoryGroup", runtime.RuleProvider.GetRules("Doc", NamesSearchType.All));
        Assert.Empty(runtime.CustomActivities);
    }
}
