/*
 * Converts raw filter values for each searchable field into the form stored in MongoDB before
 * queries run. A builder collects one conversion function per field enum value, and ValueConverter
 * looks up the field at parse time, passing the value through unchanged when no function is
 * registered. ValueConverters defines one shared static converter per entity type, and most of its
 * conversions round-trip the value through Newtonsoft JSON to get a typed value before reshaping
 * it into a Guid, a list or a string.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using Newtonsoft.Json;
using RenvoVio.Workflow.Api.Models;
using Converter = RenvoVio.Workflow.Api.Models.Converter;

namespace RenvoVio.Workflow.Api.Mongo.Operations;

internal class ValueConverter<TField>
    where TField : Enum
{
    private readonly IDictionary<TField, Func<object?, object?>> _handlers;

    public ValueConverter(Action<ValueConverterBuilder<TField>>? configure = null)
    {
        ValueConverterBuilder<TField> builder = new();
        // A null configure leaves the builder empty, so Parse returns every field's value
        // unchanged.
        configure?.Invoke(builder);
        _handlers = builder.Build();
    }

    /// <summary>
    /// A field with no registered handler gets back the value as given; a handler may throw on
    /// malformed input.
    /// </summary>
    public object? Parse(TField field, object? value)
        => _handlers.TryGetValue(field, out var parser)
            ? parser(value)
            : value;
}

internal class ValueConverterBuilder<TField>
    where TField : Enum
{
    public Func<object?, object?> this[TField field]
    {
        // Assigning the same field twice keeps only the last function.
        set => _handlers[field] = value;
    }

    /// <summary>
    /// Returns the builder's own dictionary, not a copy.
    /// </summary>
    public IDictionary<TField, Func<object?, object?>> Build() => _handlers;

    private Dictionary<TField, Func<object?, object?>> _handlers = new();
}

internal static class ValueConverters
{
    public static readonly ValueConverter<ApprovalField> Approval = new(builder =>
    {
        builder[ApprovalField.Id] = ParseGuid;
        builder[ApprovalField.ProcessId] = ParseGuid;
        builder[ApprovalField.AllowedTo] = ParseCommaSeparatedString;
    });

    public static readonly ValueConverter<GlobalParameterField> GlobalParameter = new(builder =>
    {
        builder[GlobalParameterField.Id] = ParseGuid;
        builder[GlobalParameterField.Value] = ParseObjectString;
    });

    public static readonly ValueConverter<InboxEntryField> InboxEntry = new(builder =>
    {
        builder[InboxEntryField.Id] = ParseGuid;
        builder[InboxEntryField.ProcessId] = ParseGuid;
        builder[InboxEntryField.AvailableCommands] = ParseCommaSeparatedString;
    });

    public static readonly ValueConverter<ParameterField> Parameter = new(builder =>
    {
        builder[ParameterField.Id] = ParseGuid;
        builder[ParameterField.ProcessId] = ParseGuid;
        builder[ParameterField.Value] = ParseObjectString;
    });

    public static readonly ValueConverter<ProcessField> Process = new(builder =>
    {
        builder[ProcessField.Id] = ParseGuid;
        builder[ProcessField.RootProcessId] = ParseGuid;
        builder[ProcessField.ParentProcessId] = ParseGuid;
        builder[ProcessField.SchemeId] = ParseGuid;
    });

    /// <summary>
    /// Has no handlers, so every runtime field value passes through as given.
    /// </summary>
    public static readonly ValueConverter<RuntimeField> Runtime = new(builder =>
    {
    });

    public static readonly ValueConverter<SchemeField> Scheme = new(builder =>
    {
        builder[SchemeField.Scheme] = ParseSchemaString;
        builder[SchemeField.Tags] = ParseList;
    });

    public static readonly ValueConverter<StatusField> Status = new(builder =>
    {
        builder[StatusField.Id] = ParseGuid;
        builder[StatusField.Lock] = ParseGuid;
    });

    public static readonly ValueConverter<TimerField> Timer = new(builder =>
    {
        builder[TimerField.Id] = ParseGuid;
        builder[TimerField.ProcessId] = ParseGuid;
        builder[TimerField.RootProcessId] = ParseGuid;
    });

    public static readonly ValueConverter<TransitionField> Transition = new(builder =>
    {
        builder[TransitionField.Id] = ParseGuid;
        builder[TransitionField.ProcessId] = ParseGuid;
    });

    /// <summary>
    /// Serializes the value to JSON and reads it back as a string before calling Guid.Parse. Input
    /// that cannot be read as a string raises InvalidOperationException, and text that is not a
    /// Guid raises FormatException.
    /// </summary>
    private static object? ParseGuid(object? value)
        => value == null
            ? null
            : Guid.Parse(ParseJson<string>(value));

    /// <summary>
    /// Has no null check, unlike the other parsers, so null goes straight to
    /// Converter.ToJsonString.
    /// </summary>
    private static object? ParseObjectString(object? value)
        => Converter.ToJsonString(value);

    /// <summary>
    /// Expects a JSON array of strings, such as ["Approve","Reject"], and passes the list to
    /// Converter.ToCommaSeparatedString to match the stored string form.
    /// </summary>
    private static object? ParseCommaSeparatedString(object? value)
        => value == null
            ? null
            : Converter.ToCommaSeparatedString(ParseJson<List<string>>(value));

    private static object? ParseTagList(object? value)
        => value == null
            ? null
            : Converter.SimplifyTags(ParseJson<List<string>>(value));

    /// <summary>
    /// Deserializes the value into a Scheme object before Converter turns it into the stored schema
    /// string.
    /// </summary>
    private static object? ParseSchemaString(object? value)
        => value == null
            ? null
            : Converter.ToSchemaString(ParseJson<RenvoVio.Workflow.Api.Models.Scheme>(value));

    /// <summary>
    /// Returns the tags as a List&lt;string&gt; with no further change.
    /// </summary>
    private static object? ParseList(object? value)
        => value == null
            ? null
            : ParseJson<List<string>>(value);

    /// <summary>
    /// Wraps TryParseJson and turns its failure into an InvalidOperationException, so callers get
    /// either a non-null value or an exception.
    /// </summary>
    private static TValue ParseJson<TValue>(object? value)
    {
        if (TryParseJson<TValue>(value, out var result))
        {
            return result!;
        }

        throw new InvalidOperationException("Failed to parse JSON.");
    }

    private static bool TryParseJson<TValue>(object? value, out TValue? result)
    {
        try
        {
            // The JSON round trip lets any input that Newtonsoft can serialize be read back as
            // TValue.
            var json = JsonConvert.SerializeObject(value);
            var parsed = JsonConvert.DeserializeObject<TValue>(json);

            // A JSON null deserializes to null and is treated as a failure, so ParseJson never
            // returns null.
            if (parsed == null)
            {
                throw new InvalidOperationException("Failed to deserialize JSON.");
            }

            result = parsed;
            return true;
        }
        catch (Exception)
        {
            // Every exception, including the null case above, becomes a false result with a
            // default output.
            result = default;
            return false;
        }
    }
}
