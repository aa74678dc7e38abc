using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace RenvoVio.Workflow.Core.Utils
{
    /// <summary>
    /// This class is a workaround NVX-10354. Apparently, there are too much people who map model to T with incorrect schema, we guess types.
    /// After the correct model has been mapped to T we construct JSON for T with corrected types.
    /// </summary>
    public static class CustomActivityDictionaryFixer
    {
        private static readonly ConcurrentDictionary<Type, Dictionary<string, Type>> _propertiesCache =
            new ConcurrentDictionary<Type, Dictionary<string, Type>>();
        
        /// <summary>
        /// Builds JSON for T from string values. For example {"Count":"5","Name":"a"}, with Count
        /// an int and Name a string, gives {"Count": 5,"Name": "a"}.
        /// </summary>
        public static string ConvertToValidJsonOfType<T>(this Dictionary<string, string> dictionary)
        {
            var type = typeof(T);

            // Keys are the JsonProperty name if set, otherwise the property name. Two properties
            // with the same key make ToDictionary throw.
            var allPropertiesAndTypes = _propertiesCache.GetOrAdd(type, (t) =>
            {
                var properties = t.GetProperties();
                var propertiesAndTypes = new List<(string, Type)>();

                foreach (var propertyInfo in properties)
                {
                    var jsonPropertyAttr = propertyInfo.GetCustomAttribute<JsonPropertyAttribute>(false);

                    if (jsonPropertyAttr?.PropertyName != null)
                    {
                        propertiesAndTypes.Add((jsonPropertyAttr.PropertyName, propertyInfo.PropertyType));
                    }
                    else
                    {
                        propertiesAndTypes.Add((propertyInfo.Name, propertyInfo.PropertyType));
                    }
                }

                return propertiesAndTypes.ToDictionary(p => p.Item1, p => p.Item2);
            });
            var staff = new List<string>();

            foreach (var item in dictionary)
            {
                // Key matching is case-sensitive. Entries that match no property of T are dropped.
                if (allPropertiesAndTypes.TryGetValue(item.Key, out var propertyType))
                {
                    // Strings are quoted as JSON. Other values must already be valid JSON for the
                    // property type and are parsed, then written again. Text that does not parse
                    // throws.
                    var value = propertyType switch
                    {
                        null => throw new ArgumentOutOfRangeException(nameof(type)),
                        _ when propertyType == typeof(string) => JsonConvert.ToString(item.Value),
                        _ => JsonConvert.SerializeObject(JsonConvert.DeserializeObject(item.Value, propertyType)) ?? ""
                    };
                    // Names are written as quoted JSON strings.
                    staff.Add(JsonConvert.ToString(item.Key) + ": " + value);
                }
            }

            return "{" + string.Join(",", staff) + "}";
        }

        public static T? ConvertToType<T>(this Dictionary<string, string> dictionary)
        {
            return JsonConvert.DeserializeObject<T>(ConvertToValidJsonOfType<T>(dictionary));
        }
    }
}
