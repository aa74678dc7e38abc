/*
 * Converts a filter value for one field of an entity field enum into its stored form, picking the
 * handler by field and by the name of the current DataEngine provider.
 */
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class ValueConverter<TField>
    where TField : Enum
{
    private readonly IDictionary<TField, IDictionary<string, Func<object?, object?>>> _handlers;

    /// <summary>
    /// Configuration runs once; with no callback the table is empty and Parse returns every value
    /// unchanged.
    /// </summary>
    public ValueConverter(Action<ValueConverterBuilder<TField>>? configure = null)
    {
        var builder = new ValueConverterBuilder<TField>();
        configure?.Invoke(builder);
        _handlers = builder.Build();
    }

    public object? Parse(TField field, object? value)
    {
        // A field with no handler, or with none for this provider, passes through as is.
        var providerName = DataEngine.ProviderContext.Current.Name;
        return _handlers.TryGetValue(field, out var fieldHandlers)
               && fieldHandlers.TryGetValue(providerName, out var handler)
            ? handler(value)
            : value;
    }
}
