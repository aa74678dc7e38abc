/*
 * Serializable pair of strings, Data and Hash, that has the same JSON names under Newtonsoft.Json
 * and System.Text.Json.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Core.License
{
    internal class InstanceInfo
    {
        [JsonProperty]
        [JsonPropertyName("Data")]
        internal string Data { get; set; }

        [JsonProperty]
        [JsonPropertyName("Hash")]
        internal string Hash { get; set; }
    }
}
