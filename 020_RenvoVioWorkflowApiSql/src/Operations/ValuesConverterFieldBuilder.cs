/*
 * Registers conversion handlers for one field under the fixed provider names Mssql, Mysql, Oracle,
 * Postgres and Sqlite, writing into the dictionary shared with ValueConverterBuilder;
 * ValueConverter.Parse looks these names up against the current provider name.
 */
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class ValuesConverterFieldBuilder<TField>
    where TField : Enum
{
    private readonly Dictionary<TField, IDictionary<string, Func<object?, object?>>> _handlers;
    private readonly TField _field;

    public ValuesConverterFieldBuilder(
        TField field,
        Dictionary<TField, IDictionary<string, Func<object?, object?>>> handlers)
    {
        _field = field;
        _handlers = handlers;
    }

    public void Mssql(Func<object?, object?> handler)
        => Add("Mssql", handler);

    public void Mysql(Func<object?, object?> handler)
        => Add("Mysql", handler);

    public void Oracle(Func<object?, object?> handler)
        => Add("Oracle", handler);

    public void Postgres(Func<object?, object?> handler)
        => Add("Postgres", handler);

    public void Sqlite(Func<object?, object?> handler)
        => Add("Sqlite", handler);

    /// <summary>
    /// Registers the same handler under all five names; a single provider method called afterwards
    /// replaces only that provider's entry.
    /// </summary>
    public void All(Func<object?, object?> handler)
    {
        Mssql(handler);
        Mysql(handler);
        Oracle(handler);
        Postgres(handler);
        Sqlite(handler);
    }

    /// <summary>
    /// Creates the field's inner dictionary on first use; a second handler for the same field and
    /// provider overwrites the first instead of throwing.
    /// </summary>
    private void Add(string providerName, Func<object?, object?> handler)
    {
        if (!_handlers.TryGetValue(_field, out var handlers))
        {
            handlers = new Dictionary<string, Func<object?, object?>>();
            _handlers[_field] = handlers;
        }

        handlers[providerName] = handler;
    }
}
