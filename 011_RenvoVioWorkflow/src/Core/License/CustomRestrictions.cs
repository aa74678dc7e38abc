/*
 * Holds licence limits as a string-keyed dictionary plus a flag, both serialized under the same
 * names by Newtonsoft.Json and System.Text.Json. Typed read-only properties look up fixed keys in
 * that dictionary, convert the stored object with Convert, and fall back to built-in defaults when
 * a key is absent. GetRestriction gives the same lookup for any key, limited to four result types.
 * Clone and Equals work on the dictionary's key/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Core.License
{
    internal class CustomRestrictions : IWorkflowEngineNetRestriction
    {
        // dictionary with custom restrictions
        [JsonProperty]
        [JsonPropertyName("Restrictions")]
        internal Dictionary<string, object> Restrictions = new Dictionary<string, object>();

        /// <summary>
        /// Clone copies this flag, but Equals compares only Restrictions.
        /// </summary>
        [JsonProperty]
        [JsonPropertyName("CustomRestriction")]
        internal bool CustomRestriction = false;

        public object Clone()
        {
            // The clone gets its own dictionary, so adding or removing keys on it leaves this
            // instance alone, though the stored value objects are shared.
            return new CustomRestrictions
            {
                Restrictions = Clone(Restrictions),
                CustomRestriction = CustomRestriction
            };
        }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public int MaxNumberOfActivities
        {
            // An absent key gives 15; a stored boxed long 40 or string "40" gives 40, and a value
            // Convert.ToInt32 cannot handle throws.
            get { return !Restrictions.TryGetValue("MaxNumberOfActivities", out var value) ? 15 : Convert.ToInt32(value); }
        }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public int MaxNumberOfTransitions
        {
            // Same lookup as above with a default of 25.
            get { return !Restrictions.TryGetValue("MaxNumberOfTransitions", out var value) ? 25 : Convert.ToInt32(value); }
        }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public int MaxNumberOfSchemes
        {
            get
            {
                // Absent key means a single scheme.
                return !Restrictions.TryGetValue("MaxNumberOfSchemes", out var value) ? 1 : Convert.ToInt32(value);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public int MaxNumberOfThreads
        {
            get
            {
                // Absent key gives 2.
                return !Restrictions.TryGetValue("MaxNumberOfThreads", out var value) ? 2 : Convert.ToInt32(value);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public int MaxNumberOfCommands
        {
            get
            {
                // Absent key gives 5.
                return !Restrictions.TryGetValue("MaxNumberOfCommands", out var value) ? 5 : Convert.ToInt32(value);
            }
        }
        
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool? StrictCheck
        {
            get
            {
                // Null means the key is absent, which callers can tell apart from a stored false;
                // a stored bool or "true"/"false" string converts.
                return !Restrictions.TryGetValue("StrictCheck", out var value) ? null : (bool?)Convert.ToBoolean(value);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool? CommunityEdition
        {
            get
            {
                // Fixed false regardless of what Restrictions holds.
                return false;
            }
        }

        public T GetRestriction<T>(string restrictionName)
        {
            var type = typeof(T);

            // Any other T throws here, before the lookup, even when the key does not exist.
            if (type != typeof(object) && type != typeof(int) && type != typeof(string) && type != typeof(bool))
                throw new Exception("You should use only object, int, bool and string types");

            // An absent key yields default(T): 0 for int, false for bool, null for string or
            // object.
            if (!Restrictions.TryGetValue(restrictionName, out var value))
                return default(T);

            // Throws when the value cannot become the requested type, for example "abc" requested
            // as int.
            var converted = Convert.ChangeType(value, type);

            // A null conversion result fails the type test and also falls back to default(T).
            return converted is T ? (T)converted : default(T);
        }

        public override bool Equals(object obj)
        {
            var customRestrictions = obj as CustomRestrictions;

            if (customRestrictions == null)
                return false;

            // With equal counts and unique keys, an empty Except means both hold the same pairs;
            // values compare with object.Equals, so {A: 1} and {A: 1L} are not equal, because int
            // 1 and long 1 differ.
            return Restrictions.Count == customRestrictions.Restrictions.Count && !Restrictions.Except(customRestrictions.Restrictions).Any();
        }

        public override int GetHashCode()
        {
            if (Restrictions == null)
                return 0;

            return Restrictions.GetHashCode();
        }

        private static Dictionary<string, object> Clone(Dictionary<string, object> restrictions)
        {
            // A null source gives an empty dictionary, so a clone's Restrictions is never null.
            return restrictions != null ? new Dictionary<string, object>(restrictions) : new Dictionary<string, object>();
        }
    }
}
