using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Lets System.Text.Json treat a DynamicParameter as its own JSON text rather than as an
    /// object graph; the twin of NewtonsoftDynamicParameterConverter.
    /// </summary>
    public class SystemTextDynamicParameterConverter : JsonConverter<DynamicParameter>
    {
        public override DynamicParameter Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            // ParseValue consumes the whole current value, including nested content, before
            // parsing.
            using (var document = JsonDocument.ParseValue(ref reader))
            {
                var value = DynamicParameter.ParseJson(document.RootElement.GetRawText());

                if (value is DynamicParameter dynamicParameter)
                {
                    return dynamicParameter;
                }

                throw new JsonException($"Expected a JSON object for {nameof(DynamicParameter)}, got {document.RootElement.ValueKind}.");
            }
        }

        public override void Write(Utf8JsonWriter writer, DynamicParameter value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // SerializeToJson returns well-formed JSON, which WriteRawValue checks again.
            writer.WriteRawValue(value.SerializeToJson());
        }
    }
}
