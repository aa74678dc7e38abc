/*
 * Body of one completion request: the typed pattern, the usings in scope, the variables currently
 * visible, and a numeric identifier. JSON names are set for both Newtonsoft.Json and
 * System.Text.Json.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace RenvoVio.Workflow.Core.Runtime.CodeAutocomplete
{
    public class AutocompleteRequest
    {
        [JsonProperty("pattern")]
        [JsonPropertyName("pattern")]
        public string Pattern { get; set; }
        [JsonProperty("usings")]
        [JsonPropertyName("usings")]
        public List<string> Usings { get; set; }
        [JsonProperty("variables")]
        [JsonPropertyName("variables")]
        public List<AutocompleteVariable> Variables { get; set; }
        [JsonProperty("id")]
        [JsonPropertyName("id")]
        public int Id { get; set; }
    }
}
