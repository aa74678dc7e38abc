using System.Globalization;
using System.Text.Json;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Helpers.Serializers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// Conversions between the API's JSON values (System.Text.Json) and the engine's stored forms
/// (Newtonsoft.Json text, tag strings, tenant ids).
/// </summary>
internal static class Converter
{
    /// <summary>
    /// Serialized by System.Text.Json as {}; stands for a result that carries no data.
    /// </summary>
    public static object EmptyObject { get; } = new();

    /// <summary>
    /// The single-tenant id "" is stored as no tenant (null), the form the engine gives processes
    /// created without a tenant.
    /// </summary>
    public static string? NormalizeTenantId(this string? tenantId)
    {
        return string.IsNullOrEmpty(tenantId) ? null : tenantId;
    }

    /// <summary>
    /// JSON text of a value. A JsonElement bound by System.Text.Json gives its raw text, anything
    /// else is written by Newtonsoft.Json; null gives null.
    /// </summary>
    public static string? ToJsonString(this object? value)
    {
        return value switch
        {
            null => null,
            JsonElement element => element.GetRawText(),
            _ => JsonConvert.SerializeObject(value, ParametersSerializer.Settings)
        };
    }

    /// <summary>
    /// Reads JSON text into a JsonElement, so System.Text.Json writes it back as the same JSON
    /// rather than as a quoted string. Text that is not JSON is returned as it is.
    /// </summary>
    public static object? ToSystemTextJsonObject(this string? json)
    {
        if (json == null)
        {
            return null;
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return json;
        }
    }

    /// <summary>
    /// Converts a JSON value from a request into the type the scheme declares for the parameter.
    /// Without a definition (or a type) the value becomes a plain Newtonsoft.Json value, which the
    /// engine stores as it came.
    /// </summary>
    public static object? NormalizeProcessParameterValue(ParameterDefinition? parameterDefinition, object? value)
    {
        return Normalize(value, parameterDefinition?.Type);
    }

    /// <summary>
    /// As NormalizeProcessParameterValue, with the type named by the command parameter's TypeName.
    /// </summary>
    public static object? NormalizeCommandParameterValue(CommandParameter commandParameter, object? value)
    {
        Type? type = null;
        if (!string.IsNullOrWhiteSpace(commandParameter.TypeName))
        {
            try
            {
                type = ParsedType.Parse(commandParameter.TypeName).ConvertToType();
            }
            catch (Exception)
            {
                // An unknown type name leaves the value untyped, as for a parameter the scheme
                // does not declare.
                type = null;
            }
        }

        return Normalize(value, type);
    }

    /// <summary>
    /// Null or empty selects no culture (the runtime's default); an unknown name fails.
    /// </summary>
    public static bool TryParseCulture(string? culture, out CultureInfo? cultureInfo)
    {
        cultureInfo = null;
        if (string.IsNullOrEmpty(culture))
        {
            return true;
        }

        try
        {
            cultureInfo = CultureInfo.GetCultureInfo(culture, predefinedOnly: true);
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }

    public static string ToCommaSeparatedString(this List<string> values)
    {
        return string.Join(",", values);
    }

    public static List<string> FromCommaSeparatedString(this string? value)
    {
        return string.IsNullOrEmpty(value) ? [] : value.Split(',').ToList();
    }

    /// <summary>
    /// Tags in the form the engine stores them: a JSON list of trimmed, distinct, sorted tags, or
    /// null for none.
    /// </summary>
    public static string? ToTagString(this List<string> tags)
    {
        return TagHelper.ToTagStringForDatabase(tags);
    }

    /// <summary>
    /// Trims, drops blank and repeated tags and sorts them, as the engine does before storing.
    /// </summary>
    public static List<string> SimplifyTags(this List<string> tags)
    {
        return TagHelper.PrepareTagsList(tags);
    }

    public static List<string> FromJsonStringList(this string? value)
    {
        return string.IsNullOrEmpty(value) ? [] : JsonConvert.DeserializeObject<List<string>>(value) ?? [];
    }

    /// <summary>
    /// The scheme in the designer's JSON form (the engine's Newtonsoft.Json view of the
    /// definition), read into a Scheme by System.Text.Json so the response writes it back as is.
    /// </summary>
    public static Scheme FromProcessDefinition(this ProcessDefinition processDefinition)
    {
        return System.Text.Json.JsonSerializer.Deserialize<Scheme>(JsonConvert.SerializeObject(processDefinition))!;
    }

    /// <summary>
    /// The scheme in the form the engine stores it (its XML), so a scheme written through the data
    /// API is one the runtime can load. The designer's JSON is read as the designer's is: each
    /// transition is pointed at the scheme's own activities.
    /// </summary>
    public static string ToSchemaString(this Scheme scheme)
    {
        var processDefinition = JsonConvert.DeserializeObject<ProcessDefinition>(System.Text.Json.JsonSerializer.Serialize(scheme))
                                ?? throw new ArgumentException("The scheme is empty.", nameof(scheme));
        foreach (var transition in processDefinition.Transitions ?? [])
        {
            transition.From = processDefinition.Activities?.FirstOrDefault(a => a.Name == transition.From?.Name) ?? transition.From;
            transition.To = processDefinition.Activities?.FirstOrDefault(a => a.Name == transition.To?.Name) ?? transition.To;
        }

        return processDefinition.Serialize();
    }

    /// <summary>
    /// Reads a stored scheme (XML) back into the API's JSON form. Parsing is soft: there is no runtime
    /// here to resolve the parameter types a scheme names.
    /// </summary>
    public static Scheme FromSchemaString(this string scheme)
    {
        return new XmlWorkflowParser().Parse(null, scheme, SchemeParsingType.Soft).FromProcessDefinition();
    }

    private static object? Normalize(object? value, Type? type)
    {
        var json = value.ToJsonString();
        return json == null ? null : ParametersSerializer.Deserialize(json, type ?? typeof(object));
    }
}
