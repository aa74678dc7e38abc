/*
 * Defines Translation, a localized text entry for a named object with a LocalizeType, a culture
 * and a default flag. Also defines a Newtonsoft.Json converter that writes and reads
 * DynamicParameter values as raw JSON. The string-based Translation.Create tolerates bad input by
 * falling back to defaults. The converter writes a DynamicParameter's own JSON text verbatim and
 * rebuilds one from the token at the reader's position.
 */
using System;
using RenvoVio.Workflow.Core.Async;
using RenvoVio.Workflow.Core.Fault;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Generator;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Link;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model
{
    public sealed class Translation
    {
        public string ObjectName { get; set; }
        public string Value { get; set; }
		[JsonConverter(typeof(StringEnumConverter))]
		[System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<LocalizeType>))]
        public LocalizeType Type { get; set; }
        public string Culture { get; set; }
        public bool IsDefault { get; set; }

        public static Translation Create(string name, string type, string culture, string value, string isDefault)
        {
            // Both TryParse results are ignored. An unknown type gives the zero LocalizeType
            // value, and isDefault "yes" gives false; type matching ignores case.
            Enum.TryParse(type, true, out LocalizeType translationType);
            Boolean.TryParse(isDefault, out Boolean translationDefault);

            return new Translation(name, value, translationType, culture, translationDefault);
        }

        public static Translation Create(string name, LocalizeType type, string culture, string value, Boolean isDefault = false)
        {
            return new Translation(name, value, type, culture, isDefault);
        }

        public static Translation Create(string name, LocalizeType type, System.Globalization.CultureInfo culture, string value, Boolean isDefault = false)
        {
            // Only the culture's Name is stored, such as "en-US", so culture must not be null.
            return new Translation(name, value, type, culture.Name, isDefault);
        }
        public Translation()
        {
        }

        public Translation(string name, string value, LocalizeType type, string culture, bool isDefault = false)
        {
            ObjectName = name;
            Type = type;
            Culture = culture;
            Value = value;
            IsDefault = isDefault;
        }

        public Translation Clone()
        {
            // A shallow copy suffices here, since the string members are immutable and the rest
            // are value types.
            return this.MemberwiseClone() as Translation;
        }
    }

    public class NewtonsoftDynamicParameterConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Anything that is not a DynamicParameter, including null, is written as JSON null.
            DynamicParameter dynamicParameter = value as DynamicParameter;

            if (dynamicParameter == null)
            {
                writer.WriteNull();
                return;
            }

            // WriteRawValue inserts the text without escaping or checking, so SerializeToJson must
            // produce well-formed JSON.
            writer.WriteRawValue(dynamicParameter.SerializeToJson());
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // JToken.ReadFrom consumes the whole value at the reader's position, including nested
            // objects and arrays, before it is parsed.
            var token = Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
            return DynamicParameter.ParseJson(token);
        }
        public override bool CanConvert(Type objectType)
        {
            // Only an exact type match is claimed; subclasses of DynamicParameter are not.
            return objectType == typeof(DynamicParameter);
        }
    }
}
