/*
 * Holds one static ValueConverter per entity field enum, each set to turn a raw filter value into
 * the form the entity classes write: Guids, comma-separated lists, tag strings, serialised schemes
 * and JSON strings. Every handler is registered for all providers through All. Each parser except
 * ParseObjectString returns null for a null value and otherwise round-trips the value through
 * Newtonsoft.Json to reach its target type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal static class ValueConverters
{
    public static readonly ValueConverter<ApprovalField> Approval = new(builder =>
    {
        builder[ApprovalField.ProcessId].All(ParseGuid);
        builder[ApprovalField.Id].All(ParseGuid);
        // AllowedTo is read as a string list and joined with Converter.ToCommaSeparatedString.
        builder[ApprovalField.AllowedTo].All(ParseCommaSeparatedString);
    });

    public static readonly ValueConverter<GlobalParameterField> GlobalParameter = new(builder =>
    {
        builder[GlobalParameterField.Id].All(ParseGuid);
        // ParseObjectString has no null check, so even a null filter value goes through
        // Converter.ToJsonString, the same call GlobalParameterEntity uses to store Value.
        builder[GlobalParameterField.Value].All(ParseObjectString);
    });

    public static readonly ValueConverter<InboxEntryField> InboxEntry = new(builder =>
    {
        builder[InboxEntryField.Id].All(ParseGuid);
        builder[InboxEntryField.ProcessId].All(ParseGuid);
        // Same path as AllowedTo, matching how InboxEntryEntity keeps AvailableCommands.
        builder[InboxEntryField.AvailableCommands].All(ParseCommaSeparatedString);
    });

    public static readonly ValueConverter<ParameterField> Parameter = new(builder =>
    {
        builder[ParameterField.Id].All(ParseGuid);
        builder[ParameterField.ProcessId].All(ParseGuid);
        builder[ParameterField.Value].All(ParseObjectString);
    });

    public static readonly ValueConverter<ProcessField> Process = new(builder =>
    {
        builder[ProcessField.Id].All(ParseGuid);
        builder[ProcessField.RootProcessId].All(ParseGuid);
        builder[ProcessField.SchemeId].All(ParseGuid);
        builder[ProcessField.ParentProcessId].All(ParseGuid);
    });

    public static readonly ValueConverter<RuntimeField> Runtime = new(builder =>
    {
        // Status is deserialised into RuntimeStatus rather than a Guid.
        builder[RuntimeField.Status].All(ParseEnum<RuntimeStatus>);
    });

    public static readonly ValueConverter<SchemeField> Scheme = new(builder =>
    {
        // Scheme values are deserialised into Scheme and written with ToSchemaString, the call
        // SchemeEntity uses for its Scheme column.
        builder[SchemeField.Scheme].All(ParseSchemaString);
        builder[SchemeField.InlinedSchemes].All(ParseJsonListString);
        // Tags are read as a string list and written with ToTagString, as SchemeEntity does.
        builder[SchemeField.Tags].All(ParseTagString);
    });

    public static readonly ValueConverter<StatusField> Status = new(builder =>
    {
        builder[StatusField.Id].All(ParseGuid);
        builder[StatusField.Lock].All(ParseGuid);
    });

    public static readonly ValueConverter<TimerField> Timer = new(builder =>
    {
        builder[TimerField.ProcessId].All(ParseGuid);
        builder[TimerField.RootProcessId].All(ParseGuid);
        builder[TimerField.Id].All(ParseGuid);
    });

    public static readonly ValueConverter<TransitionField> Transition = new(builder =>
    {
        builder[TransitionField.Id].All(ParseGuid);
        builder[TransitionField.ProcessId].All(ParseGuid);
    });

    /// <summary>
    /// The value is serialised and read back as a string first, so both a Guid and its text form
    /// reach Guid.Parse. Text that is not a valid Guid makes Guid.Parse throw.
    /// </summary>
    private static object? ParseGuid(object? value)
        => value is null
            ? null
            : Guid.Parse(ParseJson<string>(value));

    private static object? ParseEnum<TEnum>(object? value) where TEnum : Enum
        => value is null
            ? null
            : ParseJson<TEnum>(value);

    /// <summary>
    /// Applied to the value as is, without JSON round-trip.
    /// </summary>
    private static object? ParseObjectString(object? value)
        => Converter.ToJsonString(value);

    private static object? ParseCommaSeparatedString(object? value)
        => value is null
            ? null
            : Converter.ToCommaSeparatedString(ParseJson<List<string>>(value));

    private static object? ParseTagString(object? value)
        => value is null
            ? null
            : Converter.ToTagString(ParseJson<List<string>>(value));

    private static object? ParseSchemaString(object? value)
        => value is null
            ? null
            : Converter.ToSchemaString(ParseJson<Scheme>(value));

    /// <summary>
    /// Reads a string list and writes it back with Converter.ToJsonString, the form SchemeEntity
    /// uses for InlinedSchemes.
    /// </summary>
    private static object? ParseJsonListString(object? value)
        => value is null
            ? null
            : Converter.ToJsonString(ParseJson<List<string>>(value));

    /// <summary>
    /// Turns a failed conversion into InvalidOperationException, so a bad filter value stops the
    /// call instead of passing through unchanged.
    /// </summary>
    private static TValue ParseJson<TValue>(object value)
    {
        if (!TryParseJson<TValue>(value, out var result))
            throw new InvalidOperationException("Failed to parse JSON.");

        return result;
    }

    /// <summary>
    /// Serialising with Newtonsoft.Json and deserialising to TValue lets a Guid, a list or a plain
    /// string reach the target type the same way. A null result, such as from the JSON literal
    /// null, counts as failure, and any exception is caught and reported as false with result set
    /// to default.
    /// </summary>
    private static bool TryParseJson<TValue>(object value, out TValue result)
    {
        try
        {
            var serialized = JsonConvert.SerializeObject(value);
            var resultNullable = JsonConvert.DeserializeObject<TValue>(serialized);

            if (resultNullable is null)
                throw new InvalidOperationException("Failed to deserialize JSON.");

            result = resultNullable;
            return true;
        }
        catch (Exception)
        {
            result = default!;
            return false;
        }
    }
}
