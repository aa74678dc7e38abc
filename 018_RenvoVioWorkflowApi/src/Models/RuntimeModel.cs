/*
 * Immutable record holding a workflow runtime's id, lock Guid, status, restorer id and three
 * optional timestamps, with Status written as its enum name by both Newtonsoft.Json and
 * System.Text.Json.
 */
using System;
using RenvoVio.Workflow.Core.Model;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenvoVio.Workflow.Api.Models
{
    /// <summary>
    /// As a positional record, two instances are equal only when every component matches by value,
    /// including the Lock Guid and each nullable timestamp.
    /// </summary>
    internal record RuntimeModel(
        string Id,
        Guid Lock,
        [property: Newtonsoft.Json.JsonConverterAttribute(typeof(StringEnumConverter)),
        System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
        RuntimeStatus Status,
        string RestorerId,
        DateTime? NextTimerTime,
        DateTime? NextServiceTimerTime,
        DateTime? LastAliveSignal
    );
}
