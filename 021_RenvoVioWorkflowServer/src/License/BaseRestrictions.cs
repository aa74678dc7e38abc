/*
 * Abstract license restriction set: an instance cap, lookup of a restriction by name, and cloning.
 */
namespace RenvoVio.WorkflowServer.License;

public abstract class BaseRestrictions
{
    public abstract int MaxNumberOfInstances { get; }

    public abstract T GetRestriction<T>(string restrictionName);

    public abstract object Clone();
}
