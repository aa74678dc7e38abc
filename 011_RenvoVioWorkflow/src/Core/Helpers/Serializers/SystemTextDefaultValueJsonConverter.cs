/*
 * Lets a string property hold any JSON value. On read, a JSON string is unwrapped, while other
 * tokens are kept as their raw JSON text. On write, text that parses as a JSON scalar is emitted
 * as that scalar, and everything else is emitted as a JSON string.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Core.Helpers.Serializers
{
    public class SystemTextDefaultValueJsonConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;

            if (reader.TokenType == JsonTokenType.StartObject)
            {
                // An object is kept as text; for example, {"a":1} becomes the string {"a":1}.
                using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
                    return doc.RootElement.GetRawText();
            }

            if (reader.TokenType == JsonTokenType.True)
                return "true";

            if (reader.TokenType == JsonTokenType.False)
                return "false";

            // The raw text is kept exactly, so 1.50 stays "1.50" rather than being reformatted.
            if (reader.TokenType == JsonTokenType.Number)
            {
                using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
                    return doc.RootElement.GetRawText();
            }

            if (reader.TokenType == JsonTokenType.String)
                return reader.GetString();

            // Arrays and any remaining token kinds are also returned as raw JSON text.
            using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
                return doc.RootElement.GetRawText();
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            var strValue = (string)value;

            // Check if string it's a letter (which means it's just a string)
            bool isLetter = !string.IsNullOrEmpty(strValue) && char.IsLetter(strValue[0]) && strValue.Equals("false", StringComparison.Ordinal) == false && strValue.Equals("true", StringComparison.Ordinal) == false;
            // Empty text, or text starting with a letter, is written as a string without parsing.
            // So "True" and "null" stay strings, because only the exact lowercase "true" and
            // "false" go on to be parsed.
            if (isLetter || string.IsNullOrEmpty(strValue))
            {
                writer.WriteStringValue(strValue);
                return;
            }

            try
            {
                // Check if JSON is valid. Objects and arrays are written as strings.
                using var doc = JsonDocument.Parse(strValue);
                var kind = doc.RootElement.ValueKind;
                if (kind == JsonValueKind.Array || kind == JsonValueKind.Object)
                {
                    // Workaround because System.Text.Json doesn't support raw object or array yet. 
                    writer.WriteStringValue(strValue);
                }
                else
                {
                    // Scalars are written as parsed, so "42" becomes the number 42 and "true"
                    // becomes a boolean.
                    JsonSerializer.Serialize(writer, doc.RootElement, options);
                }
            }
            catch
            {
                // Text that is not valid JSON, such as "12abc", is written verbatim as a string.
                writer.WriteStringValue(strValue);
            }
        }
    }
}
