/*
 * Drives the runtime's designer save operation through a provider made by the fixture to check the
 * scheme count limit. A first code is stored and a second code is refused. Saving the first code
 * again still succeeds, because it replaces a stored scheme instead of adding one.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// The licence's number of schemes on the designer's save: without a key one scheme code is stored.
/// </summary>
public class SchemeLimitTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public SchemeLimitTests(PostgresFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task DesignerRefusesASecondSchemeCodeAndSavesTheFirstAgain()
    {
        var provider = _fixture.CreateProvider();
        var builder = new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider);
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider).WithBuilder(builder);

        // Posts a designer save carrying a one-activity scheme, parsed from XML and serialized to
        // JSON. With catchExceptions set, a failure comes back as response text with isException
        // true instead of being thrown.
        Task<(string response, bool isException)> SaveAsync(string code) => runtime.DesignerAPIAsync(new NameValueCollection
        {
            ["operation"] = "save",
            ["schemecode"] = code,
            ["data"] = JsonConvert.SerializeObject(builder.Parse(
                $"<Process Name=\"{code}\"><Activities><Activity Name=\"Start\" State=\"Start\" IsInitial=\"true\" /></Activities></Process>"))
        }, catchExceptions: true);

        var first = await SaveAsync("First");
        var second = await SaveAsync("Second");
        var again = await SaveAsync("First");

        Assert.False(first.isException, first.response);
        Assert.True(second.isException, second.response);
        Assert.Contains("Maximum number of schemes for your license is 1", second.response);
        Assert.False(again.isException, again.response);
        // The null is cast to string to pick that overload; only First was stored.
        Assert.Equal(new[] { "First" }, await runtime.GetSchemeCodesAsync((string)null));
    }
}
