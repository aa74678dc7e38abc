using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// The API's JSON form of a scheme. Id and Tags are the members the API itself sets; the rest of
/// the scheme (activities, transitions, actors...) is carried through unchanged.
/// </summary>
internal record Scheme
{
    public Guid Id { get; init; }

    public List<string> Tags { get; init; } = [];

    [Newtonsoft.Json.JsonExtensionData]
    [JsonExtensionData]
    public Dictionary<string, object?> Content { get; init; } = new();
}
