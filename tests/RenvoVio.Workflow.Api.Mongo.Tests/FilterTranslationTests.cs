/*
 * Builds Query objects from filters parsed from JSON, passes them through the Mongo operations'
 * translators (SelectByQuerySelect, AggregateGet, AggregateTotal, AggregateFilters) and compares
 * the rendered BSON, stage by stage and key by key in order, with expected documents. One static
 * Provider, made from a localhost connection string, supplies the Statuses collection for the
 * first test. Args renders filters and sorts with the driver's global serializer registry. The
 * last test resolves the factories through dependency injection and follows the engine provider's
 * Id back to its factory.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Mongo.Entities;
using RenvoVio.Workflow.Api.Mongo.Operations;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Api.Services;
using Xunit;

namespace RenvoVio.Workflow.Api.Mongo.Tests;

/// <summary>
/// The queries the Workflow API sends to MongoDB, rendered to BSON as the driver sends them. No
/// server runs here; no call that needs one is made.
/// </summary>
public class FilterTranslationTests
{
    /// <summary>
    /// Cast to IDataProviderInternal so that Statuses, and through it the collection, can be
    /// reached.
    /// </summary>
    private static readonly IDataProviderInternal Provider = (IDataProviderInternal)new MongoProviderFactory()
        .CreateDataProvider("mongodb://localhost/workflow", new DataProviderCreationOptions());

    [Fact]
    public void StatusSearchMatchesTheEmbeddedStatusOfTheTenantsProcesses()
    {
        var lockId = Guid.NewGuid();
        // "a.b" is the search text; its dot must come out escaped as a\.b in the regex so that it
        // matches only literally.
        var query = new Query<StatusField>("a.b", [Parse<StatusField>($"{{\"Type\":\"In\",\"Field\":\"Lock\",\"Value\":[\"{lockId}\"]}}")],
            [new Sort<StatusField>(StatusField.SetTime, Direction.Desc)]);

        // The tenant filter passed in is expected first, then the search $or, then the field
        // filters; "Status" is the prefix that the embedded fields get.
        var find = ((Statuses)Provider.Statuses).Collection.SelectByQuerySelect(query, SearchFields.Status, ValueConverters.Status,
            Builders<ProcessEntity>.Filter.Eq(p => p.TenantId, "t1"), "Status");

        // The search text matches literally, and the lock ids are stored Guids, not text.
        Assert.Equal(new BsonDocument
        {
            { "TenantId", "t1" },
            { "$or", new BsonArray { new BsonDocument("Status.RuntimeId", new BsonRegularExpression(@".*a\.b.*")) } },
            { "Status.Lock", new BsonDocument("$in", new BsonArray { new BsonBinaryData(lockId, GuidRepresentation.Standard) }) }
        }, find.Filter.Render(Args<ProcessEntity>()));
        Assert.Equal(new BsonDocument("Status.SetTime", -1), find.Options.Sort.Render(Args<ProcessEntity>()));
    }

    [Fact]
    public void ParameterPageIsMatchedSortedThenPagedAndItsTotalIgnoresPaging()
    {
        // The trailing 10 and 5 come out below as $skip 10 and $limit 5, so this page holds
        // matches 11 to 15.
        var query = new Query<ParameterField>(null, [Parse<ParameterField>("{\"Type\":\"Equal\",\"Field\":\"Value\",\"Value\":5}")],
            [new Sort<ParameterField>(ParameterField.ParameterName, Direction.Desc)], 10, 5);

        var page = query.AggregateGet<ParameterAggregationEntity, ParameterField>(SearchFields.Parameter, ValueConverters.Parameter);
        // Built from the same query, but it ends in $count with no sort, skip or limit, so the
        // total counts every match.
        var total = query.AggregateTotal<ParameterAggregationEntity, ParameterField>(SearchFields.Parameter, ValueConverters.Parameter);

        // Values are kept as JSON text, so the number is compared as the text "5".
        var match = new BsonDocument("$match", new BsonDocument("Value", "5"));
        Assert.Equal(new[] { match, new BsonDocument("$sort", new BsonDocument("ParameterName", -1)), new BsonDocument("$skip", 10), new BsonDocument("$limit", 5) }, page);
        Assert.Equal(new[] { match, new BsonDocument("$count", "Total") }, total);
    }

    [Fact]
    public void LogicalFiltersWithTheWrongNumberOfChildrenAreRejected()
    {
        var child = "{\"Type\":\"Equal\",\"Field\":\"Name\",\"Value\":\"t\"}";

        // Not with two children and, below, Or with none both throw ArgumentException by the time
        // AggregateFilters has run.
        Assert.Throws<ArgumentException>(() => new Query<TimerField>(null, [Parse<TimerField>($"{{\"Type\":\"Not\",\"Filters\":[{child},{child}]}}")])
            .AggregateFilters<TimerEntity, TimerField>(SearchFields.Timer, ValueConverters.Timer));
        Assert.Throws<ArgumentException>(() => new Query<TimerField>(null, [Parse<TimerField>("{\"Type\":\"Or\",\"Filters\":[]}")])
            .AggregateFilters<TimerEntity, TimerField>(SearchFields.Timer, ValueConverters.Timer));
    }

    [Fact]
    public void MongoBackEndIsFoundByTheEngineProviderId()
    {
        var services = new ServiceCollection().AddWorkflowApiMongo().BuildServiceProvider();
        // The registry is built over every IProviderFactory that the Mongo registration added.
        var registry = new ProviderFactoryRegistry(services.GetServices<IProviderFactory>());

        var factory = registry.Get("Mongo");
        // The engine provider must be a MongoDBProvider; its Id is then looked up again below.
        var workflowProvider = factory.CreateWorkflowProvider(new Core.Persistence.PersistenceProviderOptions("mongodb://localhost/workflow"));

        // A tenant over an existing runtime finds its data back end by the engine provider's id.
        Assert.Same(factory, registry.Get(Assert.IsType<RenvoVio.Workflow.MongoDB.MongoDBProvider>(workflowProvider).Id));
    }

    /// <summary>
    /// Filters come in as the query string binds them.
    /// </summary>
    private static Filter<TField> Parse<TField>(string json) where TField : Enum
    {
        Assert.True(Filter<TField>.TryParse(json, out var filter));
        // The ! only silences the nullable warning once the assertion above has passed.
        return filter!;
    }

    private static RenderArgs<T> Args<T>() => new(BsonSerializer.SerializerRegistry.GetSerializer<T>(), BsonSerializer.SerializerRegistry);
}
