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
        if (!TypeHandlerRegistry.TrySetValue(parameter, value, ProviderContext.Current.Name))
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
        try
        {
            return TypeHandlerRegistry.TryGet(typeof(T), ProviderContext.Current.Name, out var handler) ? handler : null;
        }
        catch (InvalidOperationException)
        {
            // Rows read outside a provider context (e.g. by other Dapper users) convert plainly.
            return null;
        }
    }
}
