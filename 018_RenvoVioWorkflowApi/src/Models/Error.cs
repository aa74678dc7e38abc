/*
 * Failed API results carry this body, and both Newtonsoft.Json and System.Text.Json write its code
 * as the enum member's name rather than its number.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// Error body of the NotFound and BadRequest results.
/// </summary>
internal record Error(
    [property: Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    ErrorCode Code,
    string Message)
{
    /// <summary>
    /// Each factory pairs the message with its matching ErrorCode member.
    /// </summary>
    public static Error NotFound(string message) => new(ErrorCode.NotFound, message);

    public static Error InsertFailed(string message) => new(ErrorCode.InsertFailed, message);

    public static Error BadRequest(string message) => new(ErrorCode.BadRequest, message);
}
