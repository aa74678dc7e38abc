using MongoDB.Bson;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Mongo.Entities;
using RenvoVio.Workflow.Api.Mongo.Operations;
using Xunit;

namespace RenvoVio.Workflow.Api.Mongo.Tests;

/// <summary>
/// An In filter given one value rather than a list, rendered to BSON as the driver sends it.
/// </summary>
public class InFilterTranslationTests
{
    [Fact]
    public void InASingleNameMatchesThatWholeName()
    {
        Assert.True(Filter<ParameterField>.TryParse("{\"Type\":\"In\",\"Field\":\"ParameterName\",\"Value\":\"ab\"}", out var filter));
        var query = new Query<ParameterField>(null, [filter!]);

        var total = query.AggregateTotal<ParameterAggregationEntity, ParameterField>(SearchFields.Parameter, ValueConverters.Parameter);

        Assert.Equal(new BsonDocument("$match", new BsonDocument("ParameterName", new BsonDocument("$in", new BsonArray { "ab" }))), total.First());
    }
}
