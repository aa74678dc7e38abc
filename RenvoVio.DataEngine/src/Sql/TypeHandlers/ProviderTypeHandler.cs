using System.Data;
using Dapper;

namespace RenvoVio.DataEngine.Sql.TypeHandlers;

/// <summary>
/// The one handler Dapper knows for T when reading rows: it hands the column value to the handler
/// registered for the current provider, or converts it plainly when there is none.
/// </summary>
internal sealed class ProviderTypeHandler<T> : SqlMapper.ITypeHandler
{
    private static readonly object Lock = new();
    private static bool _installed;

    public static void Install()
    {
        lock (Lock)
        {
            if (_installed)
                return;

            SqlMapper.AddTypeHandler(typeof(T), new ProviderTypeHandler<T>());
            _installed = true;
        }
    }

    public void SetValue(IDbDataParameter parameter, object value)
    {
        var providerName = CurrentProviderName();
        if (providerName == null || !TypeHandlerRegistry.TrySetValue(parameter, value, providerName))
            parameter.Value = value;
    }

    public object? Parse(Type destinationType, object value)
    {
        var handler = CurrentHandler();
        if (handler != null)
            return handler.Parse(destinationType, value);

        return value switch
        {
            T typed => typed,
            byte[] bytes when typeof(T) == typeof(Guid) => new Guid(bytes),
            string text when typeof(T) == typeof(Guid) => Guid.Parse(text),
            _ => Convert.ChangeType(value, typeof(T))
        };
    }

    private static SqlMapper.ITypeHandler? CurrentHandler()
    {
        var providerName = CurrentProviderName();
        return providerName != null && TypeHandlerRegistry.TryGet(typeof(T), providerName, out var handler) ? handler : null;
    }

    /// <summary>
    /// Null outside a provider context: values other Dapper users read or write there convert plainly.
    /// </summary>
    private static string? CurrentProviderName()
    {
        try
        {
            return ProviderContext.Current.Name;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
