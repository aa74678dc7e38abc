using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Turns parameter values into the JSON text that is stored, passed to actions and written to
    /// schemes, and back. Strings, numbers, dates, Guids, classes, lists and DynamicParameter
    /// values round-trip when they are read with the type they were written with.
    /// </summary>
    public static class ParametersSerializer
    {
        /// <summary>
        /// The settings of every serialization. The resolver is set explicitly and the global
        /// JsonConvert defaults are not applied, so a host that configures camel casing or type
        /// names for its own JSON does not change the stored parameters.
        /// </summary>
        public static JsonSerializerSettings Settings { get; } = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver(),
            TypeNameHandling = TypeNameHandling.None,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            DateParseHandling = DateParseHandling.DateTime,
            FloatParseHandling = FloatParseHandling.Double,
            NullValueHandling = NullValueHandling.Include,
            Formatting = Formatting.None,
            // Text after the value (e.g. "1 2") is not a valid value of the type.
            CheckAdditionalContent = true
        };

        /// <summary>
        /// Serializes the value by its runtime type. Null gives null.
        /// </summary>
        public static string Serialize(object value)
        {
            return Serialize(value, value?.GetType());
        }

        /// <summary>
        /// Serializes the value as the declared type. Null gives null, which the persistence
        /// reads as "no value" and deletes.
        /// </summary>
        public static string Serialize(object value, Type type)
        {
            if (value == null)
            {
                return null;
            }

            var serializer = JsonSerializer.Create(Settings);
            var sb = new StringBuilder(256);
            using (var stringWriter = new StringWriter(sb, CultureInfo.InvariantCulture))
            using (var jsonWriter = new JsonTextWriter(stringWriter))
            {
                jsonWriter.Formatting = serializer.Formatting;
                serializer.Serialize(jsonWriter, value, type ?? value.GetType());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads the JSON text as the type. Null gives the default of the type; text that is not
        /// valid JSON for the type throws, e.g. a string that is not quoted.
        /// </summary>
        public static object Deserialize(string value, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (value == null)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null
                    ? Activator.CreateInstance(type)
                    : null;
            }

            var serializer = JsonSerializer.Create(Settings);
            using (var stringReader = new StringReader(value))
            using (var jsonReader = new JsonTextReader(stringReader))
            {
                return serializer.Deserialize(jsonReader, type);
            }
        }

        /// <summary>
        /// Reads the JSON text as T.
        /// </summary>
        public static T Deserialize<T>(string value)
        {
            var result = Deserialize(value, typeof(T));
            return result == null ? default : (T) result;
        }
    }
}
