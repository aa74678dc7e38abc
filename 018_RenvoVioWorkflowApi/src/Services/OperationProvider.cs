using System.Linq.Expressions;
using System.Reflection;
using RenvoVio.Workflow.Api.Builder;

namespace RenvoVio.Workflow.Api.Services;

/// <summary>
/// Finds the Workflow API operations: every [Operation] method of the IOperationGroup classes of
/// this assembly. Ids are read from the attributes alone; the groups are built only when the
/// operations are mapped.
/// </summary>
internal sealed class OperationProvider
{
    private readonly IServiceProvider _services;

    private static readonly (Type Group, MethodInfo Method, OperationAttribute Operation)[] OperationMethods =
        typeof(IOperationGroup).Assembly.GetTypes()
            .Where(type => type is { IsClass: true, IsAbstract: false } && typeof(IOperationGroup).IsAssignableFrom(type))
            .SelectMany(type => type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Select(method => (Group: type, Method: method, Operation: method.GetCustomAttribute<OperationAttribute>()!))
                .Where(entry => entry.Operation != null))
            .ToArray();

    public OperationProvider(IServiceProvider services)
    {
        _services = services;
        Ids = OperationMethods.Select(entry => entry.Operation.OperationId).ToArray();
    }

    public IReadOnlyCollection<string> Ids { get; }

    /// <summary>
    /// One instance per group, built with the root service provider; each operation's handler is
    /// its method bound to that instance, so minimal APIs read the method's parameters and
    /// attributes.
    /// </summary>
    public Operation[] CreateOperations()
    {
        var groups = new Dictionary<Type, object>();
        return OperationMethods.Select(entry =>
        {
            if (!groups.TryGetValue(entry.Group, out var group))
            {
                group = ActivatorUtilities.CreateInstance(_services, entry.Group);
                groups.Add(entry.Group, group);
            }

            var endpoint = entry.Method.GetCustomAttribute<EndpointAttribute>();
            var delegateType = Expression.GetDelegateType(
                [..entry.Method.GetParameters().Select(parameter => parameter.ParameterType), entry.Method.ReturnType]);

            return new Operation(_services, entry.Operation.OperationId, entry.Method.CreateDelegate(delegateType, group))
            {
                Path = endpoint?.Path,
                Methods = endpoint?.Methods ?? []
            };
        }).ToArray();
    }
}
