/*
 * Builds an API copy of a core parameter definition and its value, carrying over name, purpose,
 * type name, value and implicit flag, and marking Purpose to serialize as its name under both
 * Newtonsoft.Json and System.Text.Json.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Api.Models
{
    /// <summary>
    /// Representation of DTO model ParameterDefinitionWithValue for serialization with StringEnumConverter (for Newton.Json) and JsonStringEnumConverter (for System.Text.Json)
    /// </summary>
    internal record ParameterDefinitionWithValue
    {
        /// <summary>
        /// DTO constructor
        /// </summary>
        /// <param name="parameter"></param>
        public ParameterDefinitionWithValue(RenvoVio.Workflow.Core.Model.ParameterDefinitionWithValue parameter)
        {
            Name = parameter.Name;
            // Converts by name: the core purpose's text is parsed into ParameterPurpose, and
            // Enum.Parse throws ArgumentException if that name is not a member.
            Purpose = Enum.Parse<ParameterPurpose>(parameter.Purpose.ToString());
            // For System.String this gives "System.String"; when FullName is null only the bare
            // Name is kept, and a null Type leaves this null.
            Type = parameter.Type?.FullName != null ? $"{parameter.Type?.Namespace}.{parameter.Type?.Name}" : parameter.Type?.Name;
            Value = parameter.Value;
            IsImplicit = parameter.IsImplicit;
        }

        public string Name { get; init; }

        /// <summary>
        /// Each serializer reads only its own attribute, so both are needed for Purpose to appear
        /// as text with either.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
        public ParameterPurpose Purpose { get; init; }
        public string? Type { get; init; }
        public object Value { get; init; }
        public bool IsImplicit { get; init; }
    }
}
