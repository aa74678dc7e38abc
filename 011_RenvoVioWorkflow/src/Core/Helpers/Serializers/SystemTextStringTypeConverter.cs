/*
 * Converts System.Type to and from a URL-encoded friendly name held in a JSON string. On read, the
 * name is URL-decoded when decoding changes it, then parsed by ParsedType and resolved to a type.
 * Any failure along the way is rethrown as a JsonException whose message shows the value and whose
 * inner exception is the cause.
 */
using System;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvoVio.Workflow.Core.Fault;

namespace RenvoVio.Workflow.Core.Helpers.Serializers
{
    public class SystemTextStringTypeConverter : JsonConverter<System.Type?>
    {
        public override System.Type? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            if (reader.TokenType != JsonTokenType.String)
                throw new JsonException($"Expected string or null for {nameof(Type)}, got {reader.TokenType}.");

            string? value = reader.GetString();

            if (value == null)
                return null;

            try
            {
                // ParsedType returning no type counts as a failure. Its TypeParsingException is
                // caught below and wrapped like any other error.
                var decodedValue = Decode(value);
                var parsed = ParsedType.Parse(decodedValue);

                var type = parsed.ConvertToType();
                if (type is null)
                    throw new TypeParsingException($"Error converting value {decodedValue} to {nameof(Type)}.");


                return type;
            }
            catch (Exception ex)
            {
                // The message shows the decoded name where decoding succeeds, and the raw value
                // otherwise.
                string displayValue = value;
                try
                {
                    displayValue = Decode(value);
                }
                catch
                {
                    // Use the original value if there's a failure decoding (malformed URL)
                }

                throw new JsonException($"Error converting value {displayValue} to {nameof(Type)}.", ex);
            }
        }

        public override void Write(Utf8JsonWriter writer, System.Type value, JsonSerializerOptions options)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // UrlEncode encodes a literal '+' as "%2B", so any '+' left stands for a space. For
            // example, "A B" becomes "A+B" and then "A%20B".
            string? safeTypeValue = WebUtility.UrlEncode(ParsedType.GetFriendlyName(value))
                ?.Replace("+", "%20");

            writer.WriteStringValue(safeTypeValue);
        }

        private static string? Decode(string? value)
        {
            string? decodedValue = value;

            if (WasEncoded(decodedValue))
                decodedValue = WebUtility.UrlDecode(decodedValue);

            return decodedValue;
        }

        /// <summary>
        /// Plain names such as "System.Int32" decode to themselves, so they count as unencoded and
        /// pass through Decode unchanged.
        /// </summary>
        private static bool WasEncoded(string? value)
        {
            string? decodedValue = WebUtility.UrlDecode(value);
            return !string.Equals(value, decodedValue, StringComparison.Ordinal);
        }
    }
}
