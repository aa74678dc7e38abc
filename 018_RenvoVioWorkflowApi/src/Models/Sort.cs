/*
 * Pairs a field from any enum with a sort direction, and parses that pair from JSON text with
 * Newtonsoft. Both properties carry string-enum converters for Newtonsoft and System.Text.Json, so
 * enum values are written by name.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
namespace RenvoVio.Workflow.Api.Models
{
    internal class Sort<TField> where TField : Enum
    {
        public Sort(TField field, Direction direction)
        {
            Field = field;
            Direction = direction;
        }

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
        public TField Field { get; }

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
        public Direction Direction { get; }

        /// <summary>
        /// Returns false with sort left null for blank or whitespace input, a JSON null literal, or
        /// any exception thrown while parsing; it returns true only with a non-null sort.
        /// </summary>
        public static bool TryParse(string value, out Sort<TField>? sort)
        {
            sort = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            try
            {
                sort = JsonConvert.DeserializeObject<Sort<TField>>(value);
                if (sort == null)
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
