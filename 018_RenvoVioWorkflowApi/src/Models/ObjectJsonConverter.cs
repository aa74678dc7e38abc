using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace RenvoVio.Workflow.Api.Models
{
    /// <summary>
    /// Routes object-typed values through Newtonsoft.Json instead of System.Text.Json.
    /// </summary>
    internal class ObjectJsonConverter : System.Text.Json.Serialization.JsonConverter<object>
    {
        /// <summary>
        /// Some types are not supported by System.Text.Json serializer and could be the reason of error on some endpoints (such as actions/my),
        /// like process instance/global parameters 
        /// Here are the alternative Json converter implementation
        /// </summary>
        public override object? Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            using JsonDocument document = JsonDocument.ParseValue(ref reader);
            JsonElement rootElement = document.RootElement;
            // ParseValue has already moved the reader past this whole value. Newtonsoft returns
            // JToken or primitive values here rather than JsonElement.
            return JsonConvert.DeserializeObject(rootElement.GetRawText());
        }

        /// <summary>
        /// Some types are not supported by System.Text.Json serializer and could be the reason of error on some endpoints (such as actions/my),
        /// like process instance/global parameters 
        /// Here are the alternative Json converter implementation
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            object value,
            JsonSerializerOptions options)
        {
            var jsonValue = JsonConvert.SerializeObject(value);
            // Output is the serialized JSON written as a value, so an object {"a":1} is sent as
            // {"a":1}.
            using JsonDocument document = JsonDocument.Parse(jsonValue);
            document.RootElement.WriteTo(writer);
        }
    }
}
