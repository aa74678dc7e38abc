/*
 * Collects per-field, per-provider handlers for ValueConverter; each indexer call returns a new
 * field builder writing into this same dictionary, and Build returns that dictionary itself rather
 * than a copy.
 */
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class ValueConverterBuilder<TField>
    where TField : Enum
{
    private readonly Dictionary<TField, IDictionary<string, Func<object?, object?>>> _handlers = [];

    public ValuesConverterFieldBuilder<TField> this[TField field]
        => new(field, _handlers);

    public IDictionary<TField, IDictionary<string, Func<object?, object?>>> Build()
        => _handlers;
}
