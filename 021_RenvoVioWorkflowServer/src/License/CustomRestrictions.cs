/*
 * Restrictions held in a dictionary of named values, plus a flag that marks the license as using
 * this custom type. LicenseManagerV2 reads that flag to choose this type over
 * WorkflowServerRestrictions. Lookups convert stored values to a few primitive types, and Clone
 * copies the dictionary by round-tripping it through JSON.
 */
using Newtonsoft.Json;

namespace RenvoVio.WorkflowServer.License;

public class CustomRestrictions : BaseRestrictions
{
    [JsonProperty]
    // ReSharper disable once FieldCanBeMadeReadOnly.Global
    internal bool CustomRestriction;

    [JsonProperty]
    // ReSharper disable once FieldCanBeMadeReadOnly.Global
    internal Dictionary<string, object> Restrictions = new();

    public override object Clone()
    {
        return new CustomRestrictions { Restrictions = Clone(Restrictions), CustomRestriction = CustomRestriction };
    }

    [JsonIgnore]
    public override int MaxNumberOfInstances
    {
        get
        {
            // A missing key means a cap of one instance; a present value such as the JSON integer
            // 5 goes through Convert.ToInt32.
            if (!Restrictions.TryGetValue("MaxNumberOfInstances", out var value))
            {
                return 1;
            }

            return Convert.ToInt32(value);
        }
    }

    public override T GetRestriction<T>(string restrictionName)
    {
        var type = typeof(T);
        if (type != typeof(object) && type != typeof(int) && type != typeof(string) && type != typeof(bool))
        {
            throw new Exception($"You should use only object, int, bool and string types");
        }

        if (!Restrictions.TryGetValue(restrictionName, out var value))
        {
            return default!;
        }

        // Convert.ChangeType throws when the stored value cannot become T, for example the string
        // "abc" requested as int.
        var restriction = Convert.ChangeType(value, type);
        if (restriction is T t)
        {
            return t;
        }

        return default!;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not CustomRestrictions other)
        {
            return false;
        }

        // Equal when both dictionaries have the same count and every entry of this one, key and
        // value, also appears in the other.
        return Restrictions.Count == other.Restrictions.Count &&
               !Restrictions.Except(other.Restrictions).Any();
    }


    public override int GetHashCode() => Restrictions?.GetHashCode() ?? 0;

    private static T Clone<T>(T obj)
    {
        var serialized = JsonConvert.SerializeObject(obj);

        return JsonConvert.DeserializeObject<T>(serialized)!;
    }
}
