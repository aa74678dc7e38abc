/*
 * Reads and writes enum values as their names in JSON strings.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Core.Helpers.Serializers
{
    public class SystemStringEnumConverter<T> : JsonConverter<T> where T : struct, System.Enum
    {
        public override T Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            // Numeric JSON tokens are rejected, even though a numeric string would parse.
            if (reader.TokenType != JsonTokenType.String)
                throw new System.Text.Json.JsonException("Enum value must be a string.");

            var enumValue = reader.GetString();
            // Matching ignores case, so "active" and "Active" give the same value.
            if (!Enum.TryParse<T>(enumValue, true, out var result))
                throw new System.Text.Json.JsonException("Invalid enum value: " + enumValue);

            return result;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            // An undefined value prints as its number, and a combination of flags prints as
            // comma-separated names.
            writer.WriteStringValue(value.ToString());
        }
    }
}
