/*
 * Deserializes JSON into one of three Loop subclasses, chosen by a string "LoopType" property, and
 * throws on writing. Read parses the current value into a JsonDocument, checks its shape and
 * discriminator, then a factory pulls each property through GetRequired, which deserializes that
 * property's raw text again with the caller's options. Shape problems with the object or
 * discriminator give null, while a missing field throws.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvoVio.Workflow.Plugins.LoopsPlugin;

namespace RenvoVio.Workflow.Core.Plugins.LoopsPlugin.Other;

public class SystemTextLoopTypeConverter : JsonConverter<Loop>
{
    public override bool CanConvert(Type typeToConvert)
    {
        // Accepts Loop and any type derived from it.
        return typeof(Loop).IsAssignableFrom(typeToConvert);
    }

    public override Loop Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        // ParseValue consumes the entire value, leaving the reader past it as a converter must;
        // the document is disposed when Read returns, after the factories have copied every value
        // out.
        using var doc = JsonDocument.ParseValue(ref reader);
        var obj = doc.RootElement;

        // An array or scalar yields null instead of an exception.
        if (obj.ValueKind != JsonValueKind.Object)
            return null;

        // A missing or non-string discriminator, such as "LoopType": 1, also yields null.
        if (!obj.TryGetProperty("LoopType", out var loopTypeElement) ||
            loopTypeElement.ValueKind != JsonValueKind.String)
            return null;

        var loopType = loopTypeElement.GetString();

        return loopType switch
        {
            "LoopForInt" => CreateLoopForInt(obj, options),
            "LoopForDateTime" => CreateLoopForDateTime(obj, options),
            "LoopForeach" => CreateLoopForeach(obj, options),
            _ => null
        };
    }

    public override void Write(Utf8JsonWriter writer, Loop value, JsonSerializerOptions options)
    {
        throw new NotSupportedException("LoopTypeConverterStj supports deserialization only.");
    }

    #region Helpers

    private static LoopForInt CreateLoopForInt(JsonElement obj, JsonSerializerOptions options)
    {
        return new LoopForInt
        {
            Step = GetRequired<int>(obj, "Step", options),
            StartValue = GetRequired<int>(obj, "StartValue", options),
            EndValue = GetRequired<int>(obj, "EndValue", options),
            IncludeLastValue = GetRequired<bool>(obj, "IncludeLastValue", options),
            Name = GetRequired<string>(obj, "Name", options),
            CounterValueParameterName = GetRequired<string>(obj, "CounterValueParameterName", options),
            StepType = GetRequired<StepsType>(obj, "StepType", options),
            StateParameterName = GetRequired<string>(obj, "StateParameterName", options)
        };
    }

    private static LoopForDateTime CreateLoopForDateTime(JsonElement obj, JsonSerializerOptions options)
    {
        return new LoopForDateTime
        {
            Step = GetRequired<string>(obj, "Step", options),
            StartValue = GetRequired<DateTime>(obj, "StartValue", options),
            EndValue = GetRequired<DateTime>(obj, "EndValue", options),
            IncludeLastValue = GetRequired<bool>(obj, "IncludeLastValue", options),
            Name = GetRequired<string>(obj, "Name", options),
            CounterValueParameterName = GetRequired<string>(obj, "CounterValueParameterName", options),
            StepType = GetRequired<StepsType>(obj, "StepType", options),
            StateParameterName = GetRequired<string>(obj, "StateParameterName", options)
        };
    }

    private static LoopForeach CreateLoopForeach(JsonElement obj, JsonSerializerOptions options)
    {
        // Values is read first because LoopForeach takes it through its constructor.
        var values = GetRequired<System.Collections.Generic.List<object>>(obj, "Values", options);
        return new LoopForeach(values)
        {
            IncludeLastValue = GetRequired<bool>(obj, "IncludeLastValue", options),
            Name = GetRequired<string>(obj, "Name", options),
            CounterValueParameterName = GetRequired<string>(obj, "CounterValueParameterName", options),
            StepType = GetRequired<StepsType>(obj, "StepType", options),
            StateParameterName = GetRequired<string>(obj, "StateParameterName", options)
        };
    }

    private static T GetRequired<T>(JsonElement obj, string propName, JsonSerializerOptions options)
    {
        // TryGetProperty matches names exactly, so a property named "step" does not satisfy
        // "Step".
        if (!obj.TryGetProperty(propName, out var element))
            throw new JsonException($"Missing required property '{propName}'.");

        // rebind the sub-element to the proper options (naming, converters, etc.)
        var raw = element.GetRawText();
        // Deserializing the raw text with the same options applies their converters and naming
        // policy; for example StepType written as a string only works if those options include a
        // string enum converter, otherwise a number is expected.
        return JsonSerializer.Deserialize<T>(raw, options);
    }

    #endregion
}
