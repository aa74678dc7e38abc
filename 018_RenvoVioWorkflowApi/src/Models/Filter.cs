using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace RenvoVio.Workflow.Api.Models
{
    /// <summary>
    /// One node of a filter tree. And, Or and Not combine the child Filters; every other type
    /// compares Field with Value.
    /// </summary>
    internal class Filter<TField> where TField : Enum
    {
        /// <summary>
        /// Both serializers bind JSON keys to these parameters by name, as the properties have no
        /// setters.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        [System.Text.Json.Serialization.JsonConstructor]
        public Filter(FilterType type, Filter<TField>[]? filters, TField? field, object? value = null)
        {
            Type = type;
            Filters = filters;
            Field = field;
            Value = value;
        }

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
        public FilterType Type { get; }

        public Filter<TField>[]? Filters { get; }

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
        public TField? Field { get; }

        /// <summary>
        /// Read through ObjectJsonConverter, so a value sent in a body arrives as the same plain
        /// value a query string gives.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(ObjectJsonConverter))]
        public object? Value { get; }

        /// <summary>
        /// Binds a filter from one query string value, in the same way as Sort: never throws, and
        /// blank input or a deserialization error returns false with filter null.
        /// </summary>
        public static bool TryParse(string value, out Filter<TField>? filter)
        {
            filter = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            try
            {
                filter = JsonConvert.DeserializeObject<Filter<TField>>(value);
                if (filter == null)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
