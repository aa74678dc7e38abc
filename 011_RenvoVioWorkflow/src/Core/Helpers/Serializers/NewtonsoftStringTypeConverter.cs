/*
 * Converts Type values to and from JSON strings for Newtonsoft.Json. Writing builds ParsedType's
 * readable name and URL-encodes it. Reading decodes the text when it is encoded, then parses and
 * resolves it with ParsedType. Any failure is wrapped in a JsonSerializationException that shows
 * the decoded text where possible.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Fault;

namespace RenvoVio.Workflow.Core.Helpers.Serializers
{
    /// <summary>
    /// Newtonsoft.Json twin of SystemTextStringTypeConverter: type names travel URL-encoded;
    /// reading accepts both encoded and plain names.
    /// </summary>
    public class NewtonsoftStringTypeConverter : JsonConverter<Type>
    {
        public override Type ReadJson(JsonReader reader, Type objectType, Type existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // Numbers, objects and other tokens are rejected rather than coerced.
            if (reader.TokenType != JsonToken.String)
            {
                throw new JsonSerializationException($"Expected string or null for {nameof(Type)}, got {reader.TokenType}.");
            }

            var value = (string) reader.Value;

            if (value == null)
            {
                return null;
            }

            try
            {
                // Decoding first lets both "List%3CString%3E" and "List<String>" reach Parse as
                // "List<String>".
                var decodedValue = Decode(value);
                var parsed = ParsedType.Parse(decodedValue);

                var type = parsed.ConvertToType();
                // ConvertToType gives null when a name matches no loaded type; the catch below
                // wraps this exception.
                if (type is null)
                {
                    throw new TypeParsingException($"Error converting value {decodedValue} to {nameof(Type)}.");
                }

                return type;
            }
            catch (Exception ex)
            {
                // The message shows the decoded name when decoding succeeds, otherwise the raw
                // text.
                var displayValue = value;
                try
                {
                    displayValue = Decode(value);
                }
                catch
                {
                    // Use the original value if there's a failure decoding (malformed URL)
                }

                throw new JsonSerializationException($"Error converting value {displayValue} to {nameof(Type)}.", ex);
            }
        }

        public override void WriteJson(JsonWriter writer, Type value, JsonSerializer serializer)
        {
            if (value is null)
            {
                writer.WriteNull();
                return;
            }

            // UrlEncode writes spaces as "+", which are then rewritten as "%20"; a literal "+" of
            // a nested name is already "%2B" and is untouched.
            var safeTypeValue = WebUtility.UrlEncode(ParsedType.GetFriendlyName(value))
                ?.Replace("+", "%20");

            writer.WriteValue(safeTypeValue);
        }

        private static string Decode(string value)
        {
            var decodedValue = value;

            if (WasEncoded(decodedValue))
            {
                decodedValue = WebUtility.UrlDecode(decodedValue);
            }

            return decodedValue;
        }

        /// <summary>
        /// The text counts as encoded when UrlDecode changes it, e.g. "Int32%3F" becomes "Int32?",
        /// while "Int32?" is left as is.
        /// </summary>
        private static bool WasEncoded(string value)
        {
            var decodedValue = WebUtility.UrlDecode(value);
            return !string.Equals(value, decodedValue, StringComparison.Ordinal);
        }
    }
}
