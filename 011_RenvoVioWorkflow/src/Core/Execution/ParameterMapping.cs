/*
 * Immutable pairing of a target name, an expression and a purpose that defaults to Temporary. The
 * two converter attributes make Purpose serialize as its enum name under both Newtonsoft.Json and
 * System.Text.Json.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Execution;

public class ParameterMapping
{
    public ParameterMapping(string target, string expression, ParameterPurpose purpose = ParameterPurpose.Temporary)
    {
        Target = target;
        Expression = expression;
        Purpose = purpose;
    }

    public string Target { get; }

    public string Expression { get; }

    [JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ParameterPurpose>))]
    public ParameterPurpose Purpose { get; }
}
