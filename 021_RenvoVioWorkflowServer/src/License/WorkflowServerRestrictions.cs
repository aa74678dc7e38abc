/*
 * Fixed restriction set holding only an instance cap; named lookups return default and Clone
 * copies the cap.
 */
using Newtonsoft.Json;

namespace RenvoVio.WorkflowServer.License;

public sealed class WorkflowServerRestrictions : BaseRestrictions
{
    /// <summary>
    /// Order = 1 fixes where this property is placed in serialized JSON.
    /// </summary>
    [JsonProperty(Order = 1)]
    public override int MaxNumberOfInstances { get; }


    public override object Clone()
    {
        return new WorkflowServerRestrictions(MaxNumberOfInstances);
    }

    public WorkflowServerRestrictions(int maxNumberOfInstances)
    {
        MaxNumberOfInstances = maxNumberOfInstances;
    }

    public override T GetRestriction<T>(string restrictionName)
    {
        return default!;
    }
}
