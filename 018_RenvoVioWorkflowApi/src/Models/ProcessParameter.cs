/*
 * Holds a named process parameter with its value and purpose, and can rewrite the value against a
 * process definition after construction. Purpose serializes as the enum member name under both
 * System.Text.Json and Newtonsoft.Json.
 */
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Model;
using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Api.Models;

internal record ProcessParameter
{
    /// <summary>
    /// Backing field so NormalizeValue can replace a value that is otherwise init-only.
    /// </summary>
    private object? _value;

    public ProcessParameter(string name, object? value, ParameterPurposeWithoutSystem purpose)
    {
        Name = name;
        Value = value;
        Purpose = purpose;
    }

    public string Name { get; init; }
    public object? Value { get => _value; init => _value = value; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public ParameterPurposeWithoutSystem Purpose { get; init; }

    public void NormalizeValue(ProcessDefinition processDefinition)
    {
        // Null values are kept as they are, and no definition lookup is made for them.
        if(Value == null)
        {
            return;
        }

        // Names are compared with string equality, which is ordinal and case-sensitive, and the
        // first match wins.
        var parameterDefinition = processDefinition.Parameters.FirstOrDefault(parameter => parameter.Name == Name);

        _value = Converter.NormalizeProcessParameterValue(parameterDefinition!, Value);
    }
}
