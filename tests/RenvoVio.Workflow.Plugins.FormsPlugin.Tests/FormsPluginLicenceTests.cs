using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.Tests;

public class FormsPluginLicenceTests
{
    [Fact]
    public void AddingFormsPluginWithoutLicenceIsRefused()
    {
        // No key is registered, so the default restrictions (no "Forms") are in force.
        var runtime = new WorkflowRuntime(Guid.NewGuid());
        var plugin = new FormsPlugin(new FormsPluginSettings { FormsManagerUrl = "http://localhost/forms" });

        var refused = Assert.Throws<Exception>(() => runtime.WithPlugin(plugin));

        Assert.Equal("Your license doesn't include the Forms plugin", refused.Message);
        // Nothing of the plugin reaches the runtime: no plugin, no ShowForm activity or action, no forms API.
        Assert.Empty(runtime.Plugins);
        Assert.Empty(runtime.CustomActivities);
        Assert.DoesNotContain("FormsPlugin.ShowForm", runtime.ActionProvider.GetActions(null, NamesSearchType.All));
        var noApi = Assert.Throws<InvalidOperationException>(() => runtime.GetFormsRuntimeApi());
        Assert.Equal("FormsPlugin is not registered in WorkflowRuntime", noApi.Message);
    }
}
