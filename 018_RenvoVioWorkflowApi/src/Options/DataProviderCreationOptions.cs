/*
 * Settings for creating a data provider: schema, a command timeout defaulting to 30, and two no-op
 * callbacks that both JSON serializers skip.
 */
using System;
using Newtonsoft.Json;

namespace RenvoVio.Workflow.Api.Options
{
    public record DataProviderCreationOptions
    {
        public string DatabaseSchema { get; set; } = null!;

        public int CommandTimeout { get; set; } = 30;

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Action<Exception> ExceptionHandler { get; set; } =
            _ => { };

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Action<string> LogQueryAction { get; set; } =
            _ => { };
    }
}
