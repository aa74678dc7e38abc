using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using RenvoVio.Workflow.Api.Mongo.Entities;

namespace RenvoVio.Workflow.Api.Mongo;

/// <summary>
/// The client and database the operations read and write: the same database the engine's MongoDB
/// provider keeps its collections in.
/// </summary>
internal class MongoConfiguration
{
    static MongoConfiguration()
    {
        // The 3.x driver writes no Guid until a representation is chosen; the engine stores its
        // Guids as Standard binaries, so the API reads and filters them the same way.
        BsonSerializer.TryRegisterSerializer(new GuidSerializer(GuidRepresentation.Standard));

        // The documents belong to the engine and the server, which may hold fields the API does not
        // show.
        ConventionRegistry.Register("RenvoVio.Workflow.Api.Mongo",
            new ConventionPack { new IgnoreExtraElementsConvention(true) },
            type => type.Namespace == typeof(ProcessEntity).Namespace);
    }

    /// <summary>
    /// The database is the one the connection string names, else databaseName, as for the engine.
    /// </summary>
    public MongoConfiguration(string connectionString, string? databaseName)
    {
        var url = MongoUrl.Create(connectionString);
        var name = string.IsNullOrEmpty(url.DatabaseName) ? databaseName : url.DatabaseName;
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("The connection string names no database and no database schema is given.", nameof(databaseName));

        Client = new MongoClient(url);
        Database = Client.GetDatabase(name);
    }

    public MongoClient Client { get; }

    public IMongoDatabase Database { get; }

    public IMongoCollection<T> GetCollection<T>(string name) => Database.GetCollection<T>(name);
}
