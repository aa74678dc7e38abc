/*
 * Turns JSON into one of three Loop subclasses, picked by the string in the "LoopType" property,
 * and refuses to write. ReadJson loads the whole object, compares the discriminator and hands it
 * to a factory that reads each expected property by name; an unrecognized type gives null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Plugins.LoopsPlugin;

namespace RenvoVio.Workflow.Core.Plugins.LoopsPlugin.Other;

public class NewtonsoftLoopTypeConverter : JsonConverter
{
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // Not reached through the serializer because CanWrite is false, which makes Json.NET write
        // Loop values its default way.
        throw new NotSupportedException();
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
        JsonSerializer serializer)
    {
        // A JSON null maps to a null Loop without reading further.
        if (reader.TokenType == JsonToken.Null)
            return null;

        JObject jObject = JObject.Load(reader);
        // Matching is exact and case-sensitive; for example "loopForInt" falls through to the null
        // return.
        if (jObject["LoopType"].Value<string>() == "LoopForInt")
            return CreateLoopForInt(jObject);
        if (jObject["LoopType"].Value<string>() == "LoopForDateTime")
            return CreateLoopForDateTime(jObject);
        if (jObject["LoopType"].Value<string>() == "LoopForeach")
            return CreateLoopForeach(jObject);

        return null;
    }

    public override bool CanConvert(Type objectType)
    {
        // Only the exact Loop type matches, not its subclasses, so deserializing straight into
        // LoopForInt bypasses this converter.
        return objectType == typeof(Loop);
    }

    public override bool CanWrite => false;

    private static LoopForInt CreateLoopForInt(JObject jObject)
    {
        // GetValue returns null for a missing property, so every property listed here must be
        // present or the ToObject call throws; ToObject also uses a default serializer, not the
        // one passed to ReadJson.
        return new LoopForInt
        {
            Step = jObject.GetValue("Step").ToObject<int>(),
            StartValue = jObject.GetValue("StartValue").ToObject<int>(),
            EndValue = jObject.GetValue("EndValue").ToObject<int>(),
            IncludeLastValue = jObject.GetValue("IncludeLastValue").ToObject<bool>(),
            Name = jObject.GetValue("Name").ToObject<string>(),
            CounterValueParameterName = jObject.GetValue("CounterValueParameterName").ToObject<string>(),
            StepType = jObject.GetValue("StepType").ToObject<StepsType>(),
            StateParameterName = jObject.GetValue("StateParameterName").ToObject<string>()
        };
    }

    private static LoopForDateTime CreateLoopForDateTime(JObject jObject)
    {
        return new LoopForDateTime
        {
            Step = jObject.GetValue("Step").ToObject<string>(),
            StartValue = jObject.GetValue("StartValue").ToObject<DateTime>(),
            EndValue = jObject.GetValue("EndValue").ToObject<DateTime>(),
            IncludeLastValue = jObject.GetValue("IncludeLastValue").ToObject<bool>(),
            Name = jObject.GetValue("Name").ToObject<string>(),
            CounterValueParameterName = jObject.GetValue("CounterValueParameterName").ToObject<string>(),
            StepType = jObject.GetValue("StepType").ToObject<StepsType>(),
            StateParameterName = jObject.GetValue("StateParameterName").ToObject<string>()
        };
    }

    private static LoopForeach CreateLoopForeach(JObject jObject)
    {
        // Values goes through the constructor; this loop has no Step, StartValue or EndValue to
        // read.
        return new LoopForeach(jObject.GetValue("Values").ToObject<System.Collections.Generic.List<object>>())
        {
            IncludeLastValue = jObject.GetValue("IncludeLastValue").ToObject<bool>(),
            Name = jObject.GetValue("Name").ToObject<string>(),
            CounterValueParameterName = jObject.GetValue("CounterValueParameterName").ToObject<string>(),
            StepType = jObject.GetValue("StepType").ToObject<StepsType>(),
            StateParameterName = jObject.GetValue("StateParameterName").ToObject<string>()
        };
    }
}
