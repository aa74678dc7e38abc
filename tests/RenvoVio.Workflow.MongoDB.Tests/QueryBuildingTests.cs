/*
 * Checks the filters, updates, sorts and pipelines that MongoDBProvider's static builders produce,
 * by rendering each one to BSON and comparing it to the expected document. The Render overloads
 * share Args<T>, which takes T's serializer from the global registry, so field names and Guid
 * encoding come out as the provider's class maps define them. One test calls the provider's async
 * reads with an empty page, and one orders entities in memory by a property of their JSON value.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using Xunit;
using SortDirection = RenvoVio.Workflow.Core.Persistence.SortDirection;

namespace RenvoVio.Workflow.MongoDB.Tests;

/// <summary>
/// The filters, updates and pipelines the provider sends, rendered to BSON as the driver sends
/// them. No server runs here; a call that would need one is not made.
/// </summary>
public class QueryBuildingTests
{
    /// <summary>
    /// Only the empty-page test uses this instance; the other builders are static.
    /// </summary>
    private static readonly MongoDBProvider Provider = new(new PersistenceProviderOptions("mongodb://localhost/workflow"));

    [Fact]
    public void SavedParameterIsSetWhereTheArrayHasItAndPushedWhereItHasNot()
    {
        var processId = Guid.NewGuid();
        // The outer Create pairs a definition with a value. Comment is paired with null, which
        // asks for its removal.
        var amount = ParameterDefinition.Create(ParameterDefinition.Create("Amount", typeof(int), ParameterPurpose.Persistence), 5);
        var removed = ParameterDefinition.Create(ParameterDefinition.Create("Comment", typeof(string), ParameterPurpose.Persistence), null);

        // Amount yields two updates and Comment yields one, giving three writes. The set and push
        // filters exclude each other through $elemMatch and $not, so exactly one of them can match
        // a given process.
        var writes = MongoDBProvider.PersistenceParameterWrites(processId, new[] { SerializedParameter.Create(amount), SerializedParameter.Create(removed) })
            .Cast<UpdateOneModel<WorkflowProcessInstance>>().ToList();

        Assert.Equal(3, writes.Count);
        var named = new BsonDocument("$elemMatch", new BsonDocument("ParameterName", "Amount"));
        var id = new BsonBinaryData(processId, GuidRepresentation.Standard);

        Assert.Equal(new BsonDocument { { "_id", id }, { "Persistence", named } }, Render(writes[0].Filter));
        // The positional "$" updates the array element that $elemMatch found. The integer 5 is
        // stored as the string "5".
        Assert.Equal(BsonDocument.Parse("{ $set: { 'Persistence.$.Value': '5' } }"), Render(writes[0].Update));

        Assert.Equal(new BsonDocument { { "_id", id }, { "Persistence", new BsonDocument("$not", named) } }, Render(writes[1].Filter));
        Assert.Equal(BsonDocument.Parse("{ $push: { Persistence: { ParameterName: 'Amount', Value: '5' } } }"), Render(writes[1].Update));

        Assert.Equal(BsonDocument.Parse("{ $pull: { Persistence: { ParameterName: 'Comment' } } }"), Render(writes[2].Update));
    }

    [Fact]
    public void RunningStatusIsTakenFromAProcessWithAnyOtherStatusOrNone()
    {
        var processId = Guid.NewGuid();

        // Only a process that is not already Running matches, so taking the Running status
        // succeeds once.
        var filter = Render(MongoDBProvider.TakeRunningStatusFilter(processId));

        // $ne also matches a document whose Status is null or missing.
        Assert.Equal(new BsonDocument
        {
            { "_id", new BsonBinaryData(processId, GuidRepresentation.Standard) },
            { "Status.Status", new BsonDocument("$ne", ProcessStatus.Running.Id) }
        }, filter);
    }

    [Fact]
    public void ReRegisteredTimerIsMovedAndActiveAgainUnlessKept()
    {
        var next = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);

        // The last argument keeps an existing timer. With false, $set moves the time and clears
        // Ignore on an existing document. $setOnInsert then fills only the identity fields when
        // the update inserts.
        var moved = Render(MongoDBProvider.RegisterTimerUpdate(Guid.NewGuid(), next, "t1", false));
        var kept = Render(MongoDBProvider.RegisterTimerUpdate(Guid.NewGuid(), next, "t1", true));

        Assert.Equal(new BsonDocument { { "NextExecutionDateTime", next }, { "Ignore", false } }, moved["$set"]);
        Assert.Equal(new[] { "_id", "RootProcessId", "TenantId" }, moved["$setOnInsert"].AsBsonDocument.Names);

        // With true, every field sits in $setOnInsert, so an existing timer document is left
        // unchanged.
        Assert.Equal(new[] { "$setOnInsert" }, kept.Names);
        Assert.Equal(new[] { "_id", "RootProcessId", "TenantId", "NextExecutionDateTime", "Ignore" }, kept["$setOnInsert"].AsBsonDocument.Names);
    }

    [Fact]
    public void OutboxGroupsThePassedStagesOfTheIdentityByProcess()
    {
        // Page 3 of size 5 gives $skip 10 and $limit 5. $first takes the TriggerName of the first
        // document in each ProcessId group, in the order set by the stage before the group.
        var pipeline = MongoDBProvider.OutboxPipeline("u1", Paging.Create(3, 5))
            .Render(new RenderArgs<WorkflowApprovalHistoryEntity>(BsonSerializer.SerializerRegistry.GetSerializer<WorkflowApprovalHistoryEntity>(), BsonSerializer.SerializerRegistry))
            .Documents;

        Assert.Equal(BsonDocument.Parse("{ $match: { IdentityId: 'u1', TransitionTime: { $ne: null } } }"), pipeline[0]);
        Assert.Equal("$ProcessId", pipeline[2]["$group"]["_id"].AsString);
        Assert.Equal("$TriggerName", pipeline[2]["$group"]["LastApproval"]["$first"].AsString);
        Assert.Equal(new BsonDocument("$skip", 10), pipeline[4]);
        Assert.Equal(new BsonDocument("$limit", 5), pipeline[5]);
    }

    [Fact]
    public async Task EmptyPageReadsNothingRatherThanEverything()
    {
        // The server takes limit 0 for no limit, so such a page is answered without a query.
        var empty = Paging.Create(1, 0);

        // Each of the four reads must return an empty result for a page size of 0.
        Assert.Empty(await Provider.GetInboxByIdentityIdAsync("u1", empty));
        Assert.Empty(await Provider.GetOutboxByIdentityIdAsync("u1", empty));
        Assert.Empty(await Provider.GetApprovalHistoryByProcessIdAsync(Guid.NewGuid(), empty));
        Assert.Empty(await Provider.GetAssignmentsAsync(null, null, empty));
    }

    [Fact]
    public void GlobalParametersSortedByIdUseTheKeyAndByAValuePropertyPutThoseWithoutItLast()
    {
        // Sorting by "id" renders as Name ascending, then _id in the requested direction. Sorting
        // by "value" puts Value first, then Name and _id ascending.
        Assert.Equal(BsonDocument.Parse("{ Name: 1, _id: -1 }"), Render(MongoDBProvider.GlobalParameterSort(Sorting.Create("id", SortDirection.Desc))));
        Assert.Equal(BsonDocument.Parse("{ Value: -1, Name: 1, _id: 1 }"), Render(MongoDBProvider.GlobalParameterSort(Sorting.Create("value", SortDirection.Desc))));

        var parameters = new[]
        {
            new WorkflowGlobalParameterEntity { Name = "a", Value = "{\"Rank\":\"b\"}" },
            new WorkflowGlobalParameterEntity { Name = "b", Value = "{}" },
            new WorkflowGlobalParameterEntity { Name = "c", Value = "{\"Rank\":\"a\"}" }
        };

        // Rank is read from each entity's JSON Value, and the last argument reverses the order. In
        // ascending order, c (Rank "a") comes before a (Rank "b"), and b, which has no Rank, comes
        // after both. The descending result is the exact reverse.
        Assert.Equal(new[] { "c", "a", "b" }, MongoDBProvider.OrderByValueProperty(parameters, "Rank", false).Select(p => p.Name));
        Assert.Equal(new[] { "b", "a", "c" }, MongoDBProvider.OrderByValueProperty(parameters, "Rank", true).Select(p => p.Name));
    }

    private static BsonDocument Render<T>(FilterDefinition<T> filter) => filter.Render(Args<T>());

    private static BsonDocument Render<T>(UpdateDefinition<T> update) => update.Render(Args<T>()).AsBsonDocument;

    private static BsonDocument Render<T>(SortDefinition<T> sort) => sort.Render(Args<T>());

    /// <summary>
    /// Using the registry's serializer makes the rendered Guids match the Standard BsonBinaryData
    /// the tests expect.
    /// </summary>
    private static RenderArgs<T> Args<T>() => new(BsonSerializer.SerializerRegistry.GetSerializer<T>(), BsonSerializer.SerializerRegistry);
}
