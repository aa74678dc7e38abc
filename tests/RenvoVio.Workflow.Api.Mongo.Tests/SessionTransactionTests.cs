using MongoDB.Driver;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Mongo.Operations;
using Xunit;

namespace RenvoVio.Workflow.Api.Mongo.Tests;

/// <summary>
/// The operations that start a transaction read in its session. No server runs here: the driver
/// refuses a secondary read preference for a command of a transaction before it looks for a
/// server, while a command outside the transaction goes looking for one and times out.
/// </summary>
public class SessionTransactionTests
{
    private static readonly MongoConfiguration Configuration =
        new("mongodb://127.0.0.1:1/workflow?readPreference=secondary&serverSelectionTimeoutMS=100", null);

    [Fact]
    public async Task ParameterAndSchemeUpdatesReadInTheirTransactionsSession()
    {
        var parameter = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new Parameters(Configuration).UpdateAsync(Guid.NewGuid(), "Amount", new ParameterUpdateRequest(null, 2), null));
        var scheme = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new Schemes(Configuration).UpdateAsync("Order", new SchemeUpdateRequest(null, null, null, null, ["a"]), null));

        Assert.Equal("Read preference in a transaction must be primary.", parameter.Message);
        Assert.Equal(parameter.Message, scheme.Message);
    }
}
