/*
 * Stores named values in a string-keyed dictionary and exposes them through dynamic member access,
 * an indexer and dotted paths, where each path segment steps into a nested DynamicParameter.
 * Incoming data (Json.NET tokens, System.Text.Json elements, string-keyed dictionaries,
 * IDynamicParameterCompatible objects, or any other object via ParametersSerializer) is turned by
 * ConvertFrom and GetValue into nested DynamicParameter instances, List<object> and primitive
 * values. ToSerializableDictionary goes the other way, producing plain dictionaries and lists that
 * SerializeToJson, DeepClone and Restore build on. Reads along a dotted path convert intermediate
 * values on the fly without storing them, while writes store the converted intermediates back into
 * their parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Both Json.NET and System.Text.Json route this type through dedicated converters instead of
    /// their default object handling.
    /// </summary>
    [JsonConverter(typeof(NewtonsoftDynamicParameterConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(SystemTextDynamicParameterConverter))]
    public sealed class DynamicParameter : DynamicObject
    {
        /// <summary>
        /// Key matched case-insensitively by IsDictionaryInsteadOfType; a JSON object whose only
        /// property has this name and holds an object is replaced by that inner object.
        /// </summary>
        private const string DictionaryPropertyName = "Dictionary";
        /// <summary>
        /// ConvertFromInternal throws once nesting goes past 100 levels, so a circular reference
        /// ends with an exception instead of unbounded recursion.
        /// </summary>
        private const int MaxConversionDepth = 100;

        /// <summary>
        /// Read-only view over the live backing dictionary, so later writes show through it.
        /// </summary>
        public IReadOnlyDictionary<string, object> Dictionary => _dictionary;

        private readonly Dictionary<string, object> _dictionary = new Dictionary<string, object>();

        public DynamicParameter()
        {
        }

        /// <summary>
        /// The given dictionary becomes the backing store itself, keeping its comparer, so changes
        /// made through either reference are visible to both; null keeps the empty default.
        /// </summary>
        public DynamicParameter(Dictionary<string, object> properties)
        {
            if (properties != null)
            {
                _dictionary = properties;
            }
        }

        /// <summary>
        /// Always reports success, so reading an unknown member yields null instead of a binder
        /// exception.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var name = binder.Name;
            result = GetProperty(name);

            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            var name = binder.Name;
            SetProperty(name, value);
            return true;
        }

        /// <summary>
        /// A name without a dot is looked up directly; for "a.b.c" the code resolves "a" in the
        /// root, then "b" inside it, then reads "c" from the result. A missing, null or non-object
        /// segment on the way returns null, and intermediates converted here are not written back.
        /// </summary>
        public object GetProperty(string propertyName)
        {
            if (!propertyName.Contains('.'))
            {
                return GetPropertyFromDictionaryInternal(propertyName, this._dictionary);
            }

            var names = propertyName.Split('.');
            DynamicParameter current = GetDynamicParameterInternal(names[0], this._dictionary, out bool exists);
            if (current == null)
            {
                return null;
            }

            for (int i = 1; i < names.Length; i++)
            {
                var last = i + 1 == names.Length;
                if (last)
                {
                    return GetPropertyFromDictionaryInternal(names[i], current._dictionary);
                }


                current = GetDynamicParameterInternal(names[i], current._dictionary, out exists);
                if (current == null)
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// A name without a dot is stored as is; a dotted path creates missing intermediate
        /// objects, so "a.b" on an empty instance stores a new object under "a" holding the value
        /// under "b". An intermediate that holds a non-null value which is not an object makes
        /// GetOrCreateDynamicParameter throw.
        /// </summary>
        public void SetProperty(string propertyName, object value)
        {
            if (!propertyName.Contains('.'))
            {
                this._dictionary[propertyName] = value;
            }
            else
            {
                var names = propertyName.Split('.');
                DynamicParameter current = GetOrCreateDynamicParameter(names[0], this._dictionary, out var isNotExists, propertyName);
                // A newly created or freshly converted first segment must be stored, otherwise the
                // value would be written into an object the root never references.
                if (isNotExists)
                {
                    _dictionary[names[0]] = current;
                }

                for (int i = 1; i < names.Length; i++)
                {
                    var last = i + 1 == names.Length;
                    if (last)
                    {
                        current._dictionary[names[i]] = value;
                        return;
                    }

                    // Same write-back rule for deeper segments: the child is stored into its
                    // parent before the walk moves on to it.
                    DynamicParameter child = GetOrCreateDynamicParameter(names[i], current._dictionary, out isNotExists, propertyName);
                    if (isNotExists)
                    {
                        current._dictionary[names[i]] = child;
                    }

                    current = child;
                }

                throw new Exception("It is not possible to set " + propertyName + ".");
            }
        }

        public object this[string propertyName]
        {
            get => GetProperty(propertyName);
            set => SetProperty(propertyName, value);
        }

        /// <summary>
        /// With ifNullThenNotExists set, a key whose value is null counts as absent; dotted paths
        /// are walked as in GetProperty and return false on any missing intermediate.
        /// </summary>
        public bool HasProperty(string propertyName, bool ifNullThenNotExists = false)
        {
            bool HasPropertyLocal(string name, in Dictionary<string, object> dictionary)
            {
                return dictionary.TryGetValue(name, out object value) &&
                       (!ifNullThenNotExists || value != null);
            }

            if (!propertyName.Contains('.'))
            {
                return HasPropertyLocal(propertyName, _dictionary);
            }

            var names = propertyName.Split('.');
            DynamicParameter current = GetDynamicParameterInternal(names[0], _dictionary, out var exists);
            if (current == null)
            {
                return false;
            }

            for (int i = 1; i < names.Length; i++)
            {
                var last = i + 1 == names.Length;
                if (last)
                {
                    return HasPropertyLocal(names[i], current._dictionary);
                }


                current = GetDynamicParameterInternal(names[i], current._dictionary, out exists);
                if (current == null)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when there is exactly one entry, its key equals "Dictionary" in any casing,
        /// and its value is a DynamicParameter; the actual key is handed back because the backing
        /// dictionary's own comparer decides lookups.
        /// </summary>
        private bool IsDictionaryInsteadOfType(out string dictionaryPropertyName)
        {
            dictionaryPropertyName = null;
            if (_dictionary.Count != 1)
            {
                return false;
            }

            var dict =
                _dictionary.FirstOrNull(kvp => kvp.Key.Equals(DictionaryPropertyName, StringComparison.OrdinalIgnoreCase));

            if (dict?.Value == null || dict.Value.Value.GetType() != typeof(DynamicParameter))
            {
                return false;
            }

            dictionaryPropertyName = dict.Value.Key;
            return true;
        }

        /// <summary>
        /// Round trip through JSON text, so nested objects and lists are new instances, but values
        /// come back in GetValue's types: for example a stored long of 5 returns as int, and a
        /// string in Guid format returns as Guid.
        /// </summary>
        public DynamicParameter DeepClone()
        {
            return ParseJson(SerializeToJson()) as DynamicParameter;
        }


        /// <summary>
        /// An explicit DefaultContractResolver takes the place of any resolver from global default
        /// settings for this call.
        /// </summary>
        public string SerializeToJson()
        {
            return JsonConvert.SerializeObject(ToSerializableDictionary(), new JsonSerializerSettings()
            {
                ContractResolver = new DefaultContractResolver()
            });
        }

        /// <summary>
        /// Nested DynamicParameter values become dictionaries recursively and JObject values go
        /// through ConvertFrom. Any other non-string enumerable becomes a List&lt;object&gt; in
        /// which only direct DynamicParameter items are flattened; other items, including nested
        /// lists, are added as they are.
        /// </summary>
        internal Dictionary<string, object> ToSerializableDictionary()
        {
            var result = new Dictionary<string, object>();
            foreach (var p in _dictionary)
            {
                if (p.Value is DynamicParameter dynamicParameter)
                {
                    result.Add(p.Key, dynamicParameter.ToSerializableDictionary());
                    continue;
                }

                if (p.Value is JObject)
                {
                    result.Add(p.Key, ConvertFrom(p.Value));
                    continue;
                }

                if (!(p.Value is string) && p.Value is IEnumerable innerEnumerable)
                {
                    List<object> list = new List<object>();
                    foreach (var item in innerEnumerable)
                    {
                        if (item is DynamicParameter innerDynamicParameter)
                        {
                            list.Add(innerDynamicParameter.ToSerializableDictionary());
                        }
                        else
                        {
                            list.Add(item);
                        }
                    }

                    result.Add(p.Key, list);
                    continue;
                }

                result.Add(p.Key, p.Value);
            }

            return result;
        }


        /// <summary>
        /// Null or empty text gives null, and text that is not valid JSON is returned unchanged:
        /// "hello" comes back as the string "hello", while "42" becomes the int 42.
        /// </summary>
        public static object ParseJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                var jToken = JToken.Parse(json);
                return GetValue(jToken);
            }
            catch (JsonReaderException)
            {
                return json;
            }
        }

        public static object ParseJson(JToken jToken)
        {
            return GetValue(jToken);
        }

        /// <summary>
        /// Typed as dynamic so callers can assign new members directly.
        /// </summary>
        public static dynamic New()
        {
            return new DynamicParameter();
        }

        //private methods

        private static object GetValue(JToken value)
        {
            // Maps each token kind to a CLR value: arrays to List<object>, objects to
            // DynamicParameter (or the unwrapped inner object), booleans, floats as double, dates,
            // Guids, and every remaining value to a Guid when its text parses as one, otherwise to
            // that text.
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            if (value is JArray array)
            {
                List<object> list = new List<object>();
                foreach (var item in array)
                {
                    list.Add(GetValue(item));
                }

                return list;
            }

            if (value is JObject jObject)
            {
                // The object goes back through text into a dictionary and every key passes through
                // SetProperty, so a key containing a dot builds nesting: {"a.b":1} becomes "a"
                // holding an object with "b" = 1.
                DynamicParameter param = ParseJsonAsDynamicParameterObject(jObject.ToString());

                if (param.IsDictionaryInsteadOfType(out string dictionaryName))
                {
                    return param[dictionaryName];
                }

                return param;
            }

            if (value.Type == JTokenType.Boolean)
            {
                return value.Value<bool>();
            }

            if (value.Type == JTokenType.Float)
            {
                return value.Value<double>();
            }

            if (value.Type == JTokenType.Integer)
            {
                // The number is parsed from its text so values outside the long range come back as
                // the digit string; 5 gives int, 3000000000 gives long.
                var strValue = value.ToString();
                if (long.TryParse(strValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var res))
                {
                    if (res <= Int32.MaxValue && res >= Int32.MinValue)
                    {
                        return (int) res;
                    }

                    return res;
                }

                return strValue;
            }

            if (value.Type == JTokenType.Date)
            {
                return value.Value<DateTime>();
            }

            if (value.Type == JTokenType.Guid)
            {
                return value.Value<Guid>();
            }

            if (Guid.TryParse(value.ToString(), out Guid guidValue))
            {
                return guidValue;
            }

            return value.ToString();
        }

        private static DynamicParameter ParseJsonAsDynamicParameterObject(string json)
        {
            var tmpObject = JsonConvert.DeserializeObject<Dictionary<string, JToken>>(json, ParametersSerializer.Settings);
            var dResult = new DynamicParameter();
            foreach (var d in tmpObject)
            {
                dResult.SetProperty(d.Key, GetValue(d.Value));
            }

            return dResult;
        }

        /// <summary>
        /// Converts any object including objects of Json.NET types and System.Text.Json types
        /// as well as simple types like string and generic collections and dictionaries to a DynamicParameter object
        /// </summary>
        /// <param name="value">The object to convert</param>
        /// <returns>Converted value</returns>
        public static object ConvertFrom(object value)
        {
            return ConvertFromInternal(value, 0);
        }

        /// <summary>
        /// Hands over the live backing dictionary, so nested objects reach the target as
        /// DynamicParameter instances instead of the flattened form that Restore passes.
        /// </summary>
        public T ConvertTo<T>() where T : IDynamicParameterCompatible, new()
        {
            var result = new T();
            result.SetPropertiesFromDictionary(this._dictionary);
            return result;
        }

        /// <summary>
        /// Checks run in a fixed order: the depth guard, null, simple types, JsonElement (parsed
        /// again from its raw text), DynamicParameter (returned as is), then arrays, ArrayList and
        /// JArray, which become List&lt;object&gt; with every element converted one level deeper.
        /// IDynamicParameterCompatible objects and string-keyed dictionaries become a new
        /// DynamicParameter with converted values. Anything else, such as a List&lt;int&gt;, is
        /// serialized with ParametersSerializer and parsed back, and any failure on that path is
        /// wrapped in an exception naming the type.
        /// </summary>
        private static object ConvertFromInternal(object value, int depth)
        {
            if (depth < 0)
                throw new ArgumentOutOfRangeException(nameof(depth));

            if (depth > MaxConversionDepth)
                throw new Exception($"Max depth {MaxConversionDepth} reached. Check your object to circular references.");

            if (value == null)
                return null;

            if (value.GetType().IsSimpleDynamicType())
                return value;

            if (value is System.Text.Json.JsonElement jsonElement)
            {
                return ConvertJsonElement(jsonElement);
            }

            if (value is DynamicParameter)
                return value;

            var type = value.GetType();

            if (value is IEnumerable enumerable && type != typeof(string) && type != typeof(IDictionary<string, object>))
            {
                if (type.IsArray ||
                    type.IsGenericParameter && type.GetGenericTypeDefinition() == typeof(IEnumerable)
                    || type == typeof(ArrayList) || type == typeof(JArray))
                {
                    var result = new List<object>();
                    foreach (var element in enumerable)
                    {
                        result.Add(ConvertFromInternal(element, depth + 1));
                    }

                    return result;
                }
            }

            IDictionary<string, object> dictionary = null;

            if (value is IDynamicParameterCompatible dynamicParameterCompatible)
            {
                dictionary = dynamicParameterCompatible.GetPropertiesAsDictionary();
            }
            else if (value is IDictionary<string, object> dict)
            {
                dictionary = dict;
            }

            if (dictionary == null)
            {
                try
                {
                    var serValue = ParametersSerializer.Serialize(value);
                    var param = ParseJson(serValue);
                    return param;
                }
                catch (Exception ex)
                {
                    throw new Exception($"Unable to convert object of {value.GetType()} to {nameof(DynamicParameter)}", ex);
                }
            }

            // A new dictionary is built, so the source dictionary is never adopted as the backing
            // store.
            return new DynamicParameter(dictionary.ToDictionary(kvp => kvp.Key,
                kvp => ConvertFromInternal(kvp.Value, depth + 1)));
        }

        private static object ConvertJsonElement(System.Text.Json.JsonElement element)
        {
        	return ParseJson(element.GetRawText());	
        }

        /// <summary>
        /// A missing key and a key holding null both yield null.
        /// </summary>
        private static object GetPropertyFromDictionaryInternal(string name, in Dictionary<string, object> dictionary)
        {
            dictionary.TryGetValue(name, out object result);
            return result;
        }

        /// <summary>
        /// exists is true only for a non-null stored value; a value that is not a DynamicParameter
        /// is run through ConvertFrom, so a string-keyed dictionary yields a new object, while a
        /// value that does not convert to an object yields null with exists still true.
        /// </summary>
        private static DynamicParameter GetDynamicParameterInternal(string name, in Dictionary<string, object> dictionary, out bool exists)
        {
            var result = GetPropertyFromDictionaryInternal(name, dictionary);
            exists = result != null;
            if (result is DynamicParameter d)
            {
                return d;
            }

            if (ConvertFrom(result) is DynamicParameter converted)
            {
                return converted;
            }

            return null;
        }


        public T Restore<T>()
        {
            return (T) Restore(typeof(T));
        }

        /// <summary>
        /// Checks run in order: DynamicParameter targets get this same instance, dictionary targets
        /// get the flattened dictionary, and IDynamicParameterCompatible types are created through
        /// their parameterless constructor and filled from the flattened dictionary. Every other
        /// type is rebuilt from this instance's JSON by ParametersSerializer.
        /// </summary>
        public object Restore(Type originalType)
        {
            if (typeof(DynamicParameter).IsAssignableFrom(originalType))
            {
                return this;
            }

            if (typeof(IDictionary<string, object>).IsAssignableFrom(originalType))
            {
                return ToSerializableDictionary();
            }

            if (typeof(IDynamicParameterCompatible).IsAssignableFrom(originalType))
            {
                try
                {
                    var res = Activator.CreateInstance(originalType);
                    if (res is IDynamicParameterCompatible o)
                    {
                        o.SetPropertiesFromDictionary(this.ToSerializableDictionary());
                        return res;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(
                        $"The type {originalType} is DynamicParameterCompatible but doesn't have parameterless public constructor",
                        ex);
                }
            }

            var result = ParametersSerializer.Deserialize(this.SerializeToJson(), originalType);
            return result;
        }


        /// <summary>
        /// There are four outcomes: a stored DynamicParameter is returned with isNotExists false; a
        /// convertible non-object value returns its converted copy with isNotExists true so the
        /// caller replaces it; a missing or null entry returns a new empty object with isNotExists
        /// true; and a non-null value that cannot be converted throws with the full path in its
        /// message.
        /// </summary>
        private static DynamicParameter GetOrCreateDynamicParameter(string property,
            Dictionary<string, object> dictionary, out bool isNotExists, string propertyName)
        {
            isNotExists = false;
            DynamicParameter current = GetDynamicParameterInternal(property, dictionary, out var exists);
            if (current == null)
            {
                if (exists)
                {
                    throw new Exception("It is not possible to set " + propertyName + ". " + property + " is not an object.");
                }

                isNotExists = true;
                current = New();
            }
            else if (!(dictionary[property] is DynamicParameter))
            {
                isNotExists = true;
            }

            return current;
        }
    }
}
