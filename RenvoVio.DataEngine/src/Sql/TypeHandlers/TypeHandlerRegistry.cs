using System.Collections.Concurrent;
using System.Data;
using Dapper;

namespace RenvoVio.DataEngine.Sql.TypeHandlers;

/// <summary>
/// Type handlers per provider: how a value of a type is written to a parameter and read back from a
/// column on one database (e.g. a Guid as BINARY(16) on MySQL). Registering again replaces the handler.
/// </summary>
public static class TypeHandlerRegistry
{
    private static readonly ConcurrentDictionary<(Type Type, string ProviderId), SqlMapper.ITypeHandler> Handlers = new();

    public static void Register<T>(SqlMapper.TypeHandler<T> handler, string providerId)
    {
        Handlers[(typeof(T), providerId)] = handler;
        ProviderTypeHandler<T>.Install();
    }

    internal static bool TryGet(Type type, string providerId, out SqlMapper.ITypeHandler handler)
    {
        return Handlers.TryGetValue((type, providerId), out handler!);
    }

    /// <summary>
    /// Writes the value through the handler registered for its type and the provider, if any.
    /// </summary>
    internal static bool TrySetValue(IDbDataParameter parameter, object value, string providerId)
    {
        if (!TryGet(value.GetType(), providerId, out var handler))
            return false;

        handler.SetValue(parameter, value);
        return true;
    }
}
