/*
 * Describes one variable for completion: its name, its type's full name, and any generic type
 * arguments.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace RenvoVio.Workflow.Core.Runtime.CodeAutocomplete
{
    public class AutocompleteVariable
    {
        [JsonProperty("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonProperty("type")]
        [JsonPropertyName("type")]
        public string Type { get; set; }
        /// <summary>
        /// True only when at least one type argument is present; a null list counts as non-generic.
        /// </summary>
        public bool IsGeneric => TypeArguments?.Count > 0;
        [JsonProperty("typeArguments")]
        [JsonPropertyName("typeArguments")]
        [JsonInclude]
        public List<string> TypeArguments { get; private set; } = new List<string>();
    }
}
