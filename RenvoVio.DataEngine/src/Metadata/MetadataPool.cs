using System.Collections.Concurrent;

namespace RenvoVio.DataEngine.Metadata;

/// <summary>
/// Metadata of TEntity, one instance per provider id, so renaming a table for one provider leaves
/// the others as they are.
/// </summary>
public static class MetadataPool<TEntity> where TEntity : class
{
    private static readonly ConcurrentDictionary<string, EntityMetadata> Metadata = new();

    public static EntityMetadata GetMetadata(string providerId)
    {
        return Metadata.GetOrAdd(providerId, _ => new EntityMetadata(typeof(TEntity)));
    }
}
