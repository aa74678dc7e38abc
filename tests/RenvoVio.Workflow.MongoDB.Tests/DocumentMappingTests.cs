using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.WorkflowServer.Model.MongoDB;
using Xunit;

namespace RenvoVio.Workflow.MongoDB.Tests;

/// <summary>
/// The documents as the provider's serializer settings write and read them. No server runs here,
/// so the BSON is produced and read back in memory.
/// </summary>
public class DocumentMappingTests
{
    static DocumentMappingTests()
    {
        // The provider registers the Guid representation and the class maps when it is first used.
        _ = new MongoDBProvider(new PersistenceProviderOptions("mongodb://localhost/workflow"));
    }

    [Fact]
    public void ProcessDocumentIsKeyedByAStandardUuidAndEmbedsItsStatusAndParameters()
    {
        var processId = Guid.NewGuid();
        var process = new WorkflowProcessInstance
        {
            Id = processId,
            RootProcessId = processId,
            ActivityName = "Draft",
            CreationDate = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            Status = new WorkflowProcessInstanceStatus { Status = ProcessStatus.Idled.Id, Lock = Guid.NewGuid(), RuntimeId = "r1" },
            Persistence = new List<WorkflowProcessInstancePersistence> { new() { ParameterName = "Amount", Value = "5" } }
        };

        var document = process.ToBsonDocument();

        // The server filters processes by BsonBinaryData(id, GuidRepresentation.Standard) and
        // counts them by "Status.Status".
        Assert.Equal(new BsonBinaryData(processId, GuidRepresentation.Standard), document["_id"]);
        Assert.False(document.Contains("Id"));
        Assert.Equal(ProcessStatus.Idled.Id, document["Status"]["Status"].ToInt32());
        Assert.Equal("Amount", document["Persistence"][0]["ParameterName"].AsString);

        // Fields other parts write into the same document do not stop the engine reading it.
        document.Add("WrittenByTheServer", true);
        var read = BsonSerializer.Deserialize<WorkflowProcessInstance>(document);

        Assert.Equal(processId, read.Id);
        Assert.Equal("r1", read.Status.RuntimeId);
        Assert.Equal("5", Assert.Single(read.Persistence).Value);
    }

    [Fact]
    public void RuntimeRecordIsKeyedByItsRuntimeId()
    {
        var document = new WorkflowRuntimeEntity { RuntimeId = "server-1", Lock = Guid.NewGuid(), Status = 1 }.ToBsonDocument();

        Assert.Equal("server-1", document["_id"].AsString);
        Assert.False(document.Contains("RuntimeId"));
        Assert.Equal("server-1", BsonSerializer.Deserialize<WorkflowRuntimeEntity>(document).RuntimeId);
    }

    [Fact]
    public void DynamicEntityWritesBackTheFieldsItsClassDoesNotDeclare()
    {
        var stored = new BsonDocument
        {
            { "_id", new BsonBinaryData(Guid.NewGuid(), GuidRepresentation.Standard) },
            { "ProcessId", new BsonBinaryData(Guid.NewGuid(), GuidRepresentation.Standard) },
            { "ExecutorIdentityId", "u1" },
            { "ToStateName", "Approved" }
        };

        var outbox = BsonSerializer.Deserialize<WorkflowOutbox>(stored);
        Assert.Equal("u1", outbox.ExecutorIdentityId);

        // The extra fields are written after the declared ones.
        Assert.Equal(stored.OrderBy(e => e.Name), outbox.ToBsonDocument().OrderBy(e => e.Name));
    }
}
