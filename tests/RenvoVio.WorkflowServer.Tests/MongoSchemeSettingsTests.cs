using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using RenvoVio.WorkflowServer.Model.MongoDB;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The server's scheme settings over the engine's MongoDB scheme documents (no MongoDB server here).
/// </summary>
public class MongoSchemeSettingsTests
{
    [Fact]
    public void SchemeDocumentIsFoundAndReadByItsCode()
    {
        var stored = new BsonDocument
        {
            { "_id", new BsonBinaryData(Guid.NewGuid(), GuidRepresentation.Standard) },
            { "Code", "Order" },
            { "Scheme", "<Process />" },
            { "AutoStart", true }
        };

        // The filter a setting is changed by (SetSchemeSettingAsync).
        var filter = Builders<WorkflowSchemeEx>.Filter.Where(x => x.Code == "Order")
            .Render(new RenderArgs<WorkflowSchemeEx>(BsonSerializer.LookupSerializer<WorkflowSchemeEx>(), BsonSerializer.SerializerRegistry));
        var read = BsonSerializer.Deserialize<WorkflowSchemeEx>(stored);

        Assert.Equal(new BsonDocument("Code", "Order"), filter);
        Assert.Equal(("Order", true), (read.Code, read.AutoStart));
    }
}
